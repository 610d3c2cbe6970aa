/*
 * Fixes the bonus-card title on SelectCard; listing, first-row preselection and acceptance are
 * inherited.
 */
using System.Collections.Generic;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	public class SelectBonusCard : SelectCard<BonusCard>
	{
		public SelectBonusCard(List<BonusCard> cards) : base("Выбор бонусной карты", cards)
		{
		}
	}
}
