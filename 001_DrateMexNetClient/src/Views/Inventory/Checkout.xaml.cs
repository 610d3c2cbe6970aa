/*
 * Keyboard handling and visual feedback for a checkout form with cash and card amount boxes,
 * backed by the Checkout view model. The constructor wires every handler. Enter moves from the
 * cash box to the card box or confirms through Model.OK. Escape steps back from the card box to
 * the cash box, or closes the form from the cash box. Subscriptions made when the data context
 * changes recolour the amounts and restyle the contact field. Model is read from DataContext on
 * each access rather than cached.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DrateMex.Net.Client.ViewModels.Inventory;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class Checkout : UserControl
	{
		public Checkout()
		{
			InitializeComponent();
			DigitInput(CashAmount);
			DigitInput(CardAmount);
			Loaded += (sender, args) => {
				CashAmount.Focus();
				CashAmount.SelectAll();
			};
			KeyDown += (sender, args) => {
				// Enter in the card box confirms without checking IsValid first.
				if (args.Key == Key.Enter && CardAmount.IsFocused) {
					Model.OK();
				}
				else if (args.Key == Key.Enter && CashAmount.IsFocused) {
					// From the cash box, Enter confirms only when the model is already valid;
					// otherwise focus moves on to the card box for the rest of the payment.
					if (Model.IsValid) {
						Model.OK();
					}
					else {
						CardAmount.Focus();
						CardAmount.SelectAll();
					}
				}
				else if (args.Key == Key.Escape && CardAmount.IsFocused) {
					CashAmount.Focus();
					CashAmount.SelectAll();
					// Marked handled only in the card case, so this Escape does not go on to close
					// the form.
					args.Handled = true;
				}
				else if (args.Key == Key.Escape && CashAmount.IsFocused) {
					Model.TryClose();
				}
			};
			DataContextChanged += (sender, args) => {
				if (Model == null)
					return;
				// Each data context change adds a new set of subscriptions to the new model.
				Model.IsValid.Subscribe(x => {
					if (x) {
						CashAmount.ClearValue(ForegroundProperty);
						CardAmount.ClearValue(ForegroundProperty);
					}
					else {
						CashAmount.Foreground = Brushes.Red;
						CardAmount.Foreground = Brushes.Red;
					}
				});
				Model.EmailOrPhone.Subscribe(_ => {
					// The contact field is shown larger and bold (20 instead of 14) whenever it
					// holds something other than the default email.
					if (Model.EmailOrPhone.Value != Model.DefaultEmail.Value) {
						EmailOrPhone.FontSize = 20;
						EmailOrPhone.FontWeight = FontWeights.Bold;
					}
					else {
						EmailOrPhone.FontSize = 14;
						EmailOrPhone.FontWeight = FontWeights.Normal;
					}
				});
				Model.NotPrintPaperCheck.Subscribe(_ => {
					// Turning off the paper check with no contact entered fills in the default
					// email, so the receipt still has somewhere to go.
					if (Model.NotPrintPaperCheck.HasValue && Model.NotPrintPaperCheck.Value
						&& string.IsNullOrEmpty(Model.EmailOrPhone.Value)) {
						Model.EmailOrPhone.Value = Model.DefaultEmail.Value;
					}
				});
			};
			TogglePaymentMethod.PreviewKeyDown += (sender, args) => {
				if (args.Key == Key.Enter) {
					Model.OK();
				}
			};
			// Captured flag: the cash box grabs focus on its first text change only, and only when
			// the payment method is cash.
			var isLoaded = false;
			CashAmount.TextChanged += (sender, args) => {
				if (!isLoaded && Model.PaymentMethod.Value == ViewModels.Inventory.PaymentMethod.Cash) {
					var textBox = sender as TextBox;
					textBox.Focus();
					textBox.SelectAll();
					isLoaded = true;
				}
			};
		}

		public Client.ViewModels.Inventory.Checkout Model => DataContext as Client.ViewModels.Inventory.Checkout;

		private void ViewModel_OnSetFocusToEmailOrPhone(object sender, EventArgs e)
		{
			EmailOrPhone.Focus();
		}

		private void DigitInput(TextBox input)
		{
			input.PreviewTextInput += (sender, args) => {
				// Lets through digits and both '.' and ',' as decimal separators; any other typed
				// text is cancelled by marking it handled.
				if (args.Text.All(char.IsDigit) || args.Text == "." || args.Text == ",")
					return;
				args.Handled = true;
			};
		}
	}
}
