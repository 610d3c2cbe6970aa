using System;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// The number of a gift card to sell: OK closes only on a card of a posted group that is not sold yet.
	/// </summary>
	public class GiftCardNumber : SlimScreen, ICancelable
	{
		public GiftCardNumber()
		{
			DisplayName = "Продажа подарочного сертификата";
			WasCancelled = true;
		}

		public string Number { get; set; }
		public GiftCard Card { get; private set; }
		public bool WasCancelled { get; private set; }

		public async Task OK()
		{
			var number = Number?.Trim();
			if (String.IsNullOrEmpty(number)) {
				Manager.Warning("Не указан номер подарочного сертификата");
				return;
			}
			var card = await Query(s => s.Query<GiftCard>()
				.Fetch(x => x.GiftCardsGroup)
				.Where(x => x.Barcode == number && !x.Hidden)
				.ToList()
				.FirstOrDefault());
			if (card == null || card.GiftCardsGroup.Status != DocStatus.Closed) {
				Manager.Warning($"Подарочный сертификат {number} не найден");
				return;
			}
			if (card.CheckSale != null) {
				Manager.Warning($"Подарочный сертификат {number} уже продан");
				return;
			}
			Card = card;
			WasCancelled = false;
			TryClose();
		}
	}
}
