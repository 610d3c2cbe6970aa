using System;
using System.Linq;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Inventory.Cashbox;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// Payment of a check: cash and card amounts, the change, the e-receipt address. OK writes the payment into the
	/// check; Pay then takes the card part on the bank terminal and registers the check on the fiscal register.
	/// </summary>
	public class Checkout : SlimScreen, ICancelable
	{
		private readonly Check check;

		public Checkout(Check check, string defaultEmail = null)
		{
			DisplayName = check.CheckType == CheckType.CheckReturn ? "Возврат" : "Оплата";
			WasCancelled = true;
			this.check = check;
			ToPay.Value = AmountToPay(check);
			DefaultEmail.Value = defaultEmail;
			EmailOrPhone.Value = String.IsNullOrEmpty(check.EmailOrPhone) ? defaultEmail : check.EmailOrPhone;
			NotPrintPaperCheck.Value = check.NotPrintPaperCheck;
			PaymentMethod.Subscribe(x => {
				CardAmount.Value = x == Inventory.PaymentMethod.Card ? ToPay.Value : 0;
				CashAmount.Value = x == Inventory.PaymentMethod.Card ? 0 : ToPay.Value;
			});
			PaymentMethod.Value = check.PaymentByCard > 0 ? Inventory.PaymentMethod.Card : Inventory.PaymentMethod.Cash;
			CashAmount.Merge(CardAmount).Subscribe(_ => {
				IsValid.Value = Validate() == null;
				Change.Value = IsValid.Value ? (CashAmount.Value ?? 0) + (CardAmount.Value ?? 0) - ToPay.Value : 0;
			});
		}

		public bool WasCancelled { get; private set; }
		public NotifyValue<decimal> ToPay { get; set; }
		public NotifyValue<decimal?> CashAmount { get; set; }
		public NotifyValue<decimal?> CardAmount { get; set; }
		public NotifyValue<decimal> Change { get; set; }
		public NotifyValue<bool> IsValid { get; set; }
		public NotifyValue<string> Warning { get; set; }
		public NotifyValue<PaymentMethod> PaymentMethod { get; set; }
		public NotifyValue<string> EmailOrPhone { get; set; }
		public NotifyValue<string> DefaultEmail { get; set; }
		public NotifyValue<bool> NotPrintPaperCheck { get; set; }

		public event EventHandler SetFocusToEmailOrPhone;

		/// <summary>
		/// The check sum less the rounding and the part paid by gift cards.
		/// </summary>
		public static decimal AmountToPay(Check check)
		{
			return Math.Max(0, check.Sum - check.SumRounding - check.GiftCardSum);
		}

		public void TogglePaymentMethod()
		{
			PaymentMethod.Value = PaymentMethod.Value == Inventory.PaymentMethod.Cash
				? Inventory.PaymentMethod.Card
				: Inventory.PaymentMethod.Cash;
		}

		/// <summary>
		/// Null when the amounts pay the check: none negative, the card never above the sum to pay (a card is not
		/// given change), together at least the sum; a return pays back exactly the sum.
		/// </summary>
		public string Validate()
		{
			var cash = CashAmount.Value ?? 0;
			var card = CardAmount.Value ?? 0;
			if (cash < 0 || card < 0)
				return "Сумма не может быть отрицательной";
			if (card > ToPay.Value)
				return "Оплата картой больше суммы чека";
			if (check.CheckType == CheckType.CheckReturn && cash + card != ToPay.Value)
				return "Сумма возврата должна быть равна сумме чека";
			if (cash + card < ToPay.Value)
				return $"Недостаточно средств, не хватает {ToPay.Value - cash - card:N2}";
			return null;
		}

		public void OK()
		{
			Warning.Value = Validate();
			if (Warning.Value != null)
				return;
			if (NotPrintPaperCheck.Value && String.IsNullOrWhiteSpace(EmailOrPhone.Value)) {
				Warning.Value = "Для электронного чека укажите телефон или e-mail покупателя";
				SetFocusToEmailOrPhone?.Invoke(this, EventArgs.Empty);
				return;
			}
			ApplyPayment(check, CashAmount.Value ?? 0, CardAmount.Value ?? 0);
			check.EmailOrPhone = EmailOrPhone.Value;
			check.NotPrintPaperCheck = NotPrintPaperCheck.Value;
			WasCancelled = false;
			TryClose();
		}

		/// <summary>
		/// Writes the payment into the check: Payment is the cash handed over, PaymentByCash the cash kept
		/// (the sum to pay less the card part).
		/// </summary>
		public static void ApplyPayment(Check check, decimal cash, decimal card)
		{
			check.PaymentByCard = card;
			check.Payment = cash;
			check.PaymentByCash = AmountToPay(check) - card;
		}

		/// <summary>
		/// Takes the card part on the terminal (none when there is no terminal or no card part), then registers the
		/// check on the register. Returns the terminal's slip. A register failure after the card was charged leaves
		/// the card payment done: the check is to be repeated on the register, not paid again.
		/// </summary>
		public static string Pay(Check check, Models.App app, Login login, IKKM kkm, ITerminal terminal,
			Action<ProgressInfo> infoStep = null)
		{
			infoStep = infoStep ?? (_ => { });
			string slip = null;
			if (terminal != null && check.PaymentByCard > 0) {
				infoStep(new ProgressInfo("Оплата картой, следуйте указаниям терминала"));
				slip = terminal.Process(check);
			}
			infoStep(new ProgressInfo("Печать чека"));
			kkm.Check(app, login, check, infoStep);
			return slip;
		}
	}
}
