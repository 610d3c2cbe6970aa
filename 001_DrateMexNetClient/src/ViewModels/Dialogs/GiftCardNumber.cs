using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// The number of a gift card to sell: OK closes only on the cards of posted groups that are not sold yet.
	/// </summary>
	public class GiftCardNumber : SlimScreen, ICancelable
	{
		public GiftCardNumber()
		{
			DisplayName = "Продажа подарочного сертификата";
			WasCancelled = true;
		}

		public string Number { get; set; }
		// The unsold cards of the number (one a group).
		public List<GiftCard> Cards { get; private set; }
		public bool WasCancelled { get; private set; }

		public async Task OK()
		{
			var number = Number?.Trim();
			if (String.IsNullOrEmpty(number)) {
				Manager.Warning("Не указан номер подарочного сертификата");
				return;
			}
			var cards = await Query(s => s.Query<GiftCard>()
				.Fetch(x => x.GiftCardsGroup)
				.Where(x => x.Barcode == number && !x.Hidden)
				.ToList()
				.Where(x => x.GiftCardsGroup.Status == DocStatus.Closed)
				.ToList());
			if (cards.Count == 0) {
				Manager.Warning($"Подарочный сертификат {number} не найден");
				return;
			}
			if (cards.All(x => x.CheckSale != null)) {
				Manager.Warning($"Подарочный сертификат {number} уже продан");
				return;
			}
			Cards = cards.Where(x => x.CheckSale == null).ToList();
			WasCancelled = false;
			TryClose();
		}
	}
}
