using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// Cards typed by number or phone (several matches are chosen from a list) and partner orders.
	/// </summary>
	public partial class Frontend
	{
		public async Task EnterDiscountCard()
		{
			AssertIsReadOnly();
			var input = new DiscountCardNumber();
			await ExecuteAsync(new DialogResult(input));
			if (input.WasCancelled)
				return;
			var card = input.Cards[0];
			if (input.Cards.Count > 1) {
				var select = new SelectDiscountCard(input.Cards);
				await ExecuteAsync(new DialogResult(select));
				if (select.WasCancelled)
					return;
				card = select.CurrentItem.Value;
			}
			DiscountCardToForm(card);
			if (Check.Value.ApplyDiscountCard(card))
				CheckLinesDiscountAnalysis();
		}

		public async Task EnterBonusCard()
		{
			AssertIsReadOnly();
			var input = new BonusCardNumber();
			await ExecuteAsync(new DialogResult(input));
			if (input.WasCancelled)
				return;
			var card = input.Cards[0];
			if (input.Cards.Count > 1) {
				var select = new SelectBonusCard(input.Cards);
				await ExecuteAsync(new DialogResult(select));
				if (select.WasCancelled)
					return;
				card = select.CurrentItem.Value;
			}
			ApplyBonusCard(card);
		}

		/// <summary>
		/// The card's points pay for part of the lines as it is attached; Ctrl+F2 gives them back.
		/// </summary>
		private void ApplyBonusCard(Models.Inventory.BonusCard card)
		{
			card.AmountTemp = card.Amount;
			Check.Value.BonusCard = card;
			card.Apply(Check.Value);
			UpdateStatus();
		}

		/// <summary>
		/// An assembled partner order becomes a new check carrying the order's id.
		/// </summary>
		public async Task AsnaOrders()
		{
			var orders = new Cashbox.AsnaOrders();
			await ExecuteAsync(new DialogResult(orders, fullScreen: true));
			if (orders.WasCancelled)
				return;
			var order = orders.CurrentItem.Value;
			Check.Value = NewCheck();
			Check.Value.ReservationId = order.Id;
			foreach (var line in order.Lines.Where(x => x.IsStockLoaded))
				await AddStock(line.Stock, line.Quantity, false, null, null);
			AsnaInfo.Value.ShowInfoMessage($"Заказ партнера №{order.Number}");
		}
	}
}
