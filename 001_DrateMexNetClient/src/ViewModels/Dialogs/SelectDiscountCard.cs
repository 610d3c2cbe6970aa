/*
 * SelectCard titled for discount cards: lists the given cards, first one preselected, EnterItem
 * accepts.
 */
using System.Collections.Generic;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	public class SelectDiscountCard : SelectCard<DiscountCard>
	{
		public SelectDiscountCard(List<DiscountCard> cards) : base("Выбор дисконтной карты", cards)
		{
		}
	}
}
