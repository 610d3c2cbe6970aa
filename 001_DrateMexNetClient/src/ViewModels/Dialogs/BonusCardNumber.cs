using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// Looks up bonus cards by a typed number or phone, by the rules of DiscountCardNumber: digits only, at least 4,
	/// a longer typed number than 10 digits is searched by its last 10. Closes only when a card is found.
	/// </summary>
	public class BonusCardNumber : SlimScreen, ICancelable
	{
		public BonusCardNumber()
		{
			DisplayName = "Бонусные карты";
			WasCancelled = true;
		}

		public string Number { get; set; }
		public List<BonusCard> Cards { get; private set; }
		public bool WasCancelled { get; private set; }

		public async Task OK()
		{
			if (string.IsNullOrEmpty(Number) || !Number.All(char.IsDigit) || Number.Length < 4) {
				Manager.Error("Введите в поле 'Номер карты/Номер телефона' не менее 4-х цифр");
				return;
			}
			var number = Number.Length > 10 ? Number.Substring(Number.Length - 10) : Number;
			Cards = await Query(s => BonusCard.GetByBarcodeOrPhone(s, number));
			if (!Cards.Any()) {
				Manager.Warning("Бонусная карта не найдена");
				return;
			}
			WasCancelled = false;
			TryClose();
		}
	}
}
