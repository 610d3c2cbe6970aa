using System.Collections.Generic;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// One of the discount cards found by a partial number or phone; WasCancelled stays true unless EnterItem accepts
	/// one.
	/// </summary>
	public class SelectDiscountCard : SlimScreen, ICancelable
	{
		public SelectDiscountCard(List<DiscountCard> cards)
		{
			DisplayName = "Выбор дисконтной карты";
			WasCancelled = true;
			Items.Value = cards;
			CurrentItem.Value = cards.Count > 0 ? cards[0] : null;
		}

		public NotifyValue<List<DiscountCard>> Items { get; set; }
		public NotifyValue<DiscountCard> CurrentItem { get; set; }
		public bool WasCancelled { get; private set; }

		public void EnterItem()
		{
			if (CurrentItem.Value == null)
				return;
			WasCancelled = false;
			TryClose();
		}
	}
}
