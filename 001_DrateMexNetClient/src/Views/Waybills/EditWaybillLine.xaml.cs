/*
 * Code-behind for the waybill line editor that decides which fields can be edited for the line in
 * the bound view model. On each DataContext change it subscribes to Model.Item: it locks every
 * Item_ control, then, if the waybill is not closed, unlocks them and re-locks fields by waybill
 * origin, permission and supplier price. The KatMarking combo and Model.KatMark are kept in step,
 * and Item_Gtin is read-only for index 0 on user-created waybills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Waybills;
using Common.Tools;

namespace DrateMex.Net.Client.Views.Waybills
{
	public partial class EditWaybillLine
	{
		public DrateMex.Net.Client.ViewModels.Waybills.EditWaybillLine Model => DataContext as DrateMex.Net.Client.ViewModels.Waybills.EditWaybillLine;

		public EditWaybillLine()
		{
			InitializeComponent();

			DataContextChanged += (sender, args) =>
			{
				if (Model == null)
					return;
				Model.Item.Subscribe(line => {
					if (line == null)
						return;

					// Start fully locked, so a closed waybill stays locked because the block below
					// is skipped.
					ChnageState(true);
					if (line.Waybill.Status != WaybillStatus.Closed) {
						if (line.Waybill.IsEditableOrCreatedByUser) {
							// Unlock first and then re-lock producer and product, since
							// ChnageState(false) would clear these flags if it ran later.
							ChnageState(false);
							Item_Producer.IsReadOnly = true;
							Item_Product.IsReadOnly = true;
						}
						// Retail cost and markup are editable only with the WaybillPricing
						// permission, and the supplier-price check below can still lock them.
						var catalogPricing = Model.Login.HasPermission("WaybillPricing");
						Item_RetailCost.IsReadOnly = !catalogPricing;
						Item_RetailMarkup.IsReadOnly = !catalogPricing;
						if (!line.Waybill.IsCreatedByUser) {
							Item_Quantity.IsReadOnly = true;
							label.Visibility = Visibility.Visible;
							KatMarking.IsEnabled = false;
						}
						if (line.ServerRetailCost != null) {
							Item_RetailCost.IsReadOnly = true;
							Item_RetailMarkup.IsReadOnly = true;
							MessageBox.Show(Application.Current.MainWindow,
								"Редактирование розничной цены запрещено поставщиком", "RenveLia: Внимание",
								MessageBoxButton.OK, MessageBoxImage.Exclamation);
						}
					}

					// The line's own marking value is used only while the view model holds none;
					// setting SelectedIndex raises SelectionChanged when the index changes, which
					// stores it in Model.KatMark.
					if (!Model.KatMark.HasValue) {
						KatMarking.SelectedIndex = line.KatMark;
						if (line.KatMark == 0 && line.Waybill.IsCreatedByUser) {
							Item_Gtin.IsReadOnly = true;
						} else {
							Item_Gtin.IsReadOnly = false;
						}
					}
				});
				Model.Shelf.Items.Subscribe(x => {
					if (StorageShelfs.IsKeyboardFocusWithin)
						StorageShelfs.IsDropDownOpen = true;
				});
				Model.ShopWindow.Items.Subscribe(x => {
					if (ShopWindows.IsKeyboardFocusWithin)
						ShopWindows.IsDropDownOpen = true;
				});

				Item_VitallyImportant.Click += Item_VitallyImportant_Checked;
			};

			KatMarking.SelectionChanged += (seder, args) => {
				Model.KatMark.Value = KatMarking.SelectedIndex;
				if (KatMarking.SelectedIndex == 0 && Model.Item.HasValue && Model.Item.Value.Waybill.IsCreatedByUser) {
					Item_Gtin.IsReadOnly = true;
				} else {
					Item_Gtin.IsReadOnly = false;
				}
			};
			ShopWindows.GotFocus += ComboBox_GotFocus;
			StorageShelfs.GotFocus += ComboBox_GotFocus;
		}

		void Item_VitallyImportant_Checked(object sender, RoutedEventArgs e)
		{
			var model = DataContext as DrateMex.Net.Client.ViewModels.Waybills.EditWaybillLine;
			var isChecked = Item_VitallyImportant.IsChecked.GetValueOrDefault();
			if (isChecked && model != null) {
				model.Unpacked.Value = false;
			}
		}

		/// <summary>
		/// With true, makes Item_ text boxes read-only and disables Item_ check boxes and combos,
		/// plus the shelf and shop-window combos; false reverses it. Unnamed controls are skipped.
		/// </summary>
		void ChnageState(bool state)
		{
			StorageShelfs.IsEnabled = !state;
			ShopWindows.IsEnabled = !state;
			this.Descendants<TextBox>()
				.Where(x => x.Name?.StartsWith("Item_") ?? false)
				.Each(x => x.IsReadOnly = state);
			this.Descendants<CheckBox>()
				.Where(x => x.Name?.StartsWith("Item_") ?? false)
				.Each(x => x.IsEnabled = !state);
			this.Descendants<ComboBox>()
				.Where(x => x.Name?.StartsWith("Item_") ?? false)
				.Each(x => x.IsEnabled = !state);
		}

		void ComboBox_GotFocus(object sender, RoutedEventArgs e)
		{
			(sender as ComboBox).IsDropDownOpen = true;
		}
	}
}
