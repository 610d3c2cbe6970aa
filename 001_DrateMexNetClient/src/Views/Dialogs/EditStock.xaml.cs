/*
 * Code-behind for a stock editing dialog. Each time its data context becomes an EditStock view
 * model, it sets which fields are editable from EditMode and ServerRetailCost, then subscribes to
 * the model's reactive values. Retail cost and retail markup update each other. Each handler
 * writes the other value only while its own box has focus, so a written value does not loop back.
 * Shelf and shop window combo boxes open their lists on focus or when their items reload.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DrateMex.Net.Client.ViewModels.Dialogs;
using System.Reactive.Linq;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using Common.Tools;
using Application = System.Windows.Application;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace DrateMex.Net.Client.Views.Dialogs
{
	public partial class EditStock
	{
		public EditStock()
		{
			InitializeComponent();
			// All setup waits for the model, and any context that is not an EditStock model leaves
			// the view unchanged.
			this.DataContextChanged += (sender, args) => {
				if (!(DataContext is ViewModels.Dialogs.EditStock model))
					return;

				if (model.EditMode == ViewModels.Dialogs.EditStock.Mode.EditQuantity) {
					// ToReadonly locks every text box and check box first, so only the fields
					// unlocked after it can be edited.
					ToReadonly();
					Stock_Quantity.IsReadOnly = false;
					Stock_Quantity.SelectAll();
					Stock_Quantity.Focus();
				}
				else if (model.EditMode == ViewModels.Dialogs.EditStock.Mode.EditRetailCostAndQuantity) {
					ToReadonly();
					Stock_Quantity.IsReadOnly = false;
					RetailCost.IsReadOnly = false;
					RetailMarkup.IsReadOnly = false;
					Stock_Quantity.Focus();
				}
				else if(model.EditMode == ViewModels.Dialogs.EditStock.Mode.EditAll) {
					// Unlocks each text box whose name starts with Stock_, then relocks the listed
					// exceptions.
					this.Descendants<TextBox>()
						.Where(x => x.Name.StartsWith("Stock_"))
						.Each(x => x.IsReadOnly = false);
					//нельзя изменить продукт и производителя даже на редактируемых накладных
					Stock_Product.IsReadOnly = true;
					Stock_Producer.IsReadOnly = true;
				}
				else if(model.EditMode == ViewModels.Dialogs.EditStock.Mode.EditAllWithoutRetailCost)
				{
					this.Descendants<TextBox>()
						.Where(x => x.Name.StartsWith("Stock_"))
						.Each(x => x.IsReadOnly = false);
					Stock_ProducerCost.IsReadOnly = true;
					Stock_Quantity.IsReadOnly = true;
					//нельзя изменить продукт и производителя даже на редактируемых накладных
					Stock_Product.IsReadOnly = true;
					Stock_Producer.IsReadOnly = true;
					RetailMarkup.IsReadOnly = true;
					RetailCost.IsReadOnly = true;
					Stock_SupplierCost.IsReadOnly = true;
					Stock_SupplierCostWithoutNds.IsReadOnly = true;
					Stock_Nds.IsReadOnly = true;
					Stock_NdsAmountResidue.IsReadOnly = true;
				}
				else {
					// Other modes leave the remaining fields as they are and only lock the
					// quantity.
					Stock_Quantity.IsReadOnly = true;
				}

				// Overrides the mode: retail cost and markup are locked, and a warning is shown
				// each time such a model is attached.
				if (model.ServerRetailCost) {

					RetailCost.IsReadOnly = true;
					RetailMarkup.IsReadOnly = true;
					MessageBox.Show(Application.Current.MainWindow, "Редактирование розничной цены запрещено поставщиком",
						"RenveLia: Внимание", MessageBoxButton.OK, MessageBoxImage.Warning);
				}
				if (!Stock_Quantity.IsReadOnly) {
					// A non-null package swaps the quantity box for the Quantities control, and
					// null restores the box.
					model.CurrentPackage.Subscribe(x => {
						if (x != null) {
							Stock_Quantity.Visibility = Visibility.Collapsed;
							Quantities.Visibility = Visibility.Visible;
							Quantities.Focus();
						}
						else {
							Stock_Quantity.Visibility = Visibility.Visible;
							Quantities.Visibility = Visibility.Collapsed;
							Stock_Quantity.SelectAll();
							Stock_Quantity.Focus();
						}
					});
				}
				model.RetailCost.Changed().Subscribe(x => {
					// Dots become commas before parsing with the current culture, so the later
					// split only sees commas.
					model.RetailCost.Value = model.RetailCost.Value.Replace('.', ',');
					var couldParse = Decimal.TryParse(model.RetailCost.Value, out var decvalue);
					if (!couldParse) {
						RetailCost.Foreground = Brushes.Red;
					}
					else {
						if (decvalue > 0)
							RetailCost.Text = model.RetailCost.Value.ToString();
						if (RetailCost.IsFocused) {
							// Nds defaults to 10 when missing and becomes 0 when Taxation is 0 and
							// the include flag for the item's kind (vitally important or not) is
							// off.
							var nds = model.Stock.Value.Nds ?? 10;
							if (model.Stock.Value.WaybillSettings.Taxation == 0 &&
								(model.Stock.Value.VitallyImportant == true && !model.Stock.Value.WaybillSettings.IncludeNdsForVitallyImportant ||
								!(model.Stock.Value.VitallyImportant == true) && !model.Stock.Value.WaybillSettings.IncludeNds)) {
								nds = 0;
							}
							var ndsRatio = 1 + (decimal)nds / 100;
							// Markup = (retail - SupplierCost) / (base * ndsRatio) * 100, where
							// base is ProducerCost for vitally important stock and
							// SupplierCostWithoutNds otherwise. For example, retail 120,
							// SupplierCost 100, base 50 and Nds 10 give 20 / 55 * 100 = 36.36. A
							// zero base skips the update.
							if (decvalue > 0) {
								if (model.Stock.Value.VitallyImportant == true)	{
									if (model.Stock.Value.ProducerCost > 0)
										model.RetailMarkup.Value = ((decimal?)((decvalue - model.Stock.Value.SupplierCost.Value) /
											(model.Stock.Value.ProducerCost.Value * ndsRatio) * 100)).Round(2);
								}
								else if (model.Stock.Value.SupplierCostWithoutNds > 0) {
									model.RetailMarkup.Value = ((decimal?)((decvalue - model.Stock.Value.SupplierCost.Value) /
										(model.Stock.Value.SupplierCostWithoutNds.Value * ndsRatio) * 100)).Round(2);
								}
							}
						}
					}

					var splitRetailCost = model.RetailCost.Value.Split('.', ',');
					// Red marks more than two decimals in EditRetailCostAndQuantity mode, or text
					// other than "0" that gives 0; a failed parse also leaves decvalue 0. Extra
					// digits are cut, so 12,345 becomes 12,34.
					if ((model.EditMode == ViewModels.Dialogs.EditStock.Mode.EditRetailCostAndQuantity && splitRetailCost.Length > 1 && splitRetailCost[1].Length > 2)
						||(model.RetailCost.HasValue && !model.RetailCost.Value.Equals("0") && decvalue == 0)) {
						RetailCost.Foreground = Brushes.Red;
						if(splitRetailCost.Length > 1 && splitRetailCost[1].Length > 2)
							model.RetailCost.Value = splitRetailCost[0] + "," + splitRetailCost[1].Remove(2);
					}
					// Black only when the text is empty, "0" or nonzero, and has at most two
					// decimals.
					if((!model.RetailCost.HasValue || model.RetailCost.Value.Equals("0") || decvalue != 0)
						&& (splitRetailCost.Length <= 1 || (splitRetailCost.Length > 1 && splitRetailCost[1].Length <= 2))) {
						RetailCost.Foreground = Brushes.Black;
					}							
				});				
				
				// формула расчета изменения розничной цены
				// (Розница - ОптЦ) / (ЖНВЛ ? ИзготЦ : ОптЦБезНДС) * 100
				// нужно привести к виду
				// ОптЦ + ((ЖНВЛ ? ИзготЦ : ОптЦБезНДС) * Наценка) / 100 = Розница
				model.RetailMarkup.Changed().Subscribe(x => {
					// ndsRatio here is the percent divisor 100, while the Nds factor is ratio.
					var ndsRatio = 100;
					if(RetailMarkup.IsFocused) {
						var nds = model.Stock.Value.Nds ?? 10;
						if (model.Stock.Value.WaybillSettings.Taxation == 0 &&
							(model.Stock.Value.VitallyImportant == true && !model.Stock.Value.WaybillSettings.IncludeNdsForVitallyImportant ||
							!(model.Stock.Value.VitallyImportant == true) && !model.Stock.Value.WaybillSettings.IncludeNds)) {
							nds = 0;
						}
						var ratio = 1 + (decimal)nds / 100;
						// This inverts the markup formula. For example, SupplierCost 100, base 50,
						// Nds 10 and markup 20 give 100 + 55 * 20 / 100 = 111.00.
						if(model.Stock.Value.VitallyImportant == true) {
							model.RetailCost.Value = (model.Stock.Value.SupplierCost.Value +
								((model.Stock.Value.ProducerCost.Value * ratio) * model.RetailMarkup.Value.Round(2)) /
								ndsRatio).Round(2).ToString();
						}
						else {
							model.RetailCost.Value = (model.Stock.Value.SupplierCost.Value +
								((model.Stock.Value.SupplierCostWithoutNds.Value * ratio) * model.RetailMarkup.Value.Round(2)) /
								ndsRatio).Round(2).ToString();
						}
					}
				});


				// Reopens the list when items reload while keyboard focus is inside the combo.
				model.Shelf.Items.Subscribe(x => {
					if (StorageShelfs.IsKeyboardFocusWithin)
						StorageShelfs.IsDropDownOpen = true;
				});
				model.ShopWindow.Items.Subscribe(x => {
					if (ShopWindows.IsKeyboardFocusWithin) {
						ShopWindows.IsDropDownOpen = true;
					}
				});
				model.CanWriteShelf.Subscribe(x => {
					StorageShelfs.IsEnabled = x;
					ShopWindows.IsEnabled = x;
				});
			};
			// Focus handlers are attached once, whatever the data context.
			ShopWindows.GotFocus += ComboBox_GotFocus;
			StorageShelfs.GotFocus += ComboBox_GotFocus;
		}
		void ToReadonly()
		{
			// Every descendant text box becomes read-only and every check box is disabled.
			this.Descendants<TextBox>()
				.Each(x => x.IsReadOnly = true);
			this.Descendants<CheckBox>()
				.Each(x => x.IsEnabled = false);
		}
		private void ComboBox_GotFocus(object sender, RoutedEventArgs e)
		{
			(sender as ComboBox).IsDropDownOpen = true;
		}
	}
}
