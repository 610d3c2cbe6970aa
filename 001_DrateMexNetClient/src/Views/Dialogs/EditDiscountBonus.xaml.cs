/*
 * Code-behind for a dialog that makes its combo boxes and text boxes quicker to use from the
 * keyboard. When the view model's item streams emit, a combo box that has keyboard focus opens its
 * drop-down. Once the dialog loads, focus goes to the quantity box when editing an existing entry,
 * or to the product box when creating one. Focusing a combo box opens it, and focusing a text box
 * selects its text.
 */
using System;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.ViewModels.Dialogs;

namespace DrateMex.Net.Client.Views.Dialogs
{
	public partial class EditDiscountBonus
	{
		public EditDiscountBonus()
		{
			InitializeComponent();
			// Subscriptions are made here because Model comes from DataContext and is null until
			// it is set.
			DataContextChanged += (sender, args) => {
				Model.Producers.Subscribe(x => {
					if (Producers.IsKeyboardFocusWithin) {
						Producers.IsDropDownOpen = true;
					}
				});
				Model.Products.Subscribe(x => {
					if (Products.IsKeyboardFocusWithin) {
						Products.IsDropDownOpen = true;
					}
				});
				Model.BonusProducts.Subscribe(x => {
					if (BonusProducts.IsKeyboardFocusWithin) {
						BonusProducts.IsDropDownOpen = true;
					}
				});
				Model.BonusProducts.Subscribe(x => {
					if (BonusProducts.IsKeyboardFocusWithin) {
						BonusProducts.IsDropDownOpen = true;
					}
				});
			};
			Loaded += (s, e) => {
				// ContextIdle priority delays the Focus call until layout and binding have
				// finished.
				Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() => {
					if (!Model.IsCreate.Value) {
						Quantity.Focus();
					} else {
						Products.Focus();
					}
				}));
			};
			Products.GotFocus += ComboBox_GotFocus;
			Producers.GotFocus += ComboBox_GotFocus;
			BonusProducts.GotFocus += ComboBox_GotFocus;
			BonusProducers.GotFocus += ComboBox_GotFocus;
			Quantity.GotFocus += TextBox_GotFocus;
			FixCost.GotFocus += TextBox_GotFocus;
			DiscountPercent.GotFocus += TextBox_GotFocus;
			BonusQuantity.GotFocus += TextBox_GotFocus;
		}

		public ViewModels.Dialogs.EditDiscountBonus Model => DataContext as ViewModels.Dialogs.EditDiscountBonus;

		private void ComboBox_GotFocus(object sender, RoutedEventArgs e)
		{
			(sender as ComboBox).IsDropDownOpen = true;
		}

		private void TextBox_GotFocus(object sender, RoutedEventArgs e)
		{
			var box = sender as TextBox;
			// Selecting all the text lets typing replace the old value.
			box.SelectionStart = 0;
			box.SelectionLength = box.Text.Length;
		}
	}
}
