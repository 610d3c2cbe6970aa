using System.Collections.Generic;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Results;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// One of the cards found by a partial number or phone; WasCancelled stays true unless EnterItem accepts one.
	/// </summary>
	public class SelectCard<T> : SlimScreen, ICancelable where T : class
	{
		public SelectCard(string displayName, List<T> cards)
		{
			DisplayName = displayName;
			WasCancelled = true;
			Items.Value = cards;
			CurrentItem.Value = cards.Count > 0 ? cards[0] : null;
		}

		public NotifyValue<List<T>> Items { get; set; }
		public NotifyValue<T> CurrentItem { get; set; }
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
