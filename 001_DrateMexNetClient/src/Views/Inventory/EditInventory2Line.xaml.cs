/*
 * Sets the line editor's fields to read-only or editable to match the selected inventory line, and
 * moves the focus when the view model asks for it. Whenever a view model is assigned, each new
 * line from its Item stream first locks every field named with the "Item_" prefix through
 * ChnageState. In an Opened document, some of those fields are then unlocked again. The fact
 * quantity field also takes the focus with its text selected.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels.Inventory;
using Common.Tools;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class EditInventory2Line : UserControl
	{
		public EditInventory2Line()
		{
			DataContextChanged += (sender, args) => {
				if (!(DataContext is ViewModels.Inventory.EditInventory2Line model))
					return;

				model.Item.Subscribe(line => {
					if (line == null)
						return;

					// Locks all Item_ fields first, so a line whose document is not Opened stays
					// fully read-only.
					ChnageState(true);

					if (line.Doc.Status == Models.Inventory.DocStatus.Opened)
					{
						// A line with no stock record gets every Item_ field unlocked. A line with
						// stock gets only the fact quantity field unlocked here, plus the barcode
						// and serial number below.
						if (line.Stock == null)
							ChnageState(false);
						else if (line.Stock != null)
						{
							Item_FactQuantity.IsReadOnly = false;
						}

						Item_FactQuantity.Focus();
						Item_FactQuantity.SelectAll();
						Item_Barcode.IsReadOnly = false;
						Item_SerialNumber.IsReadOnly = false;
					}
				});

				model.IsConfirmedEditBarcode.Subscribe(x => {
					if (x)
						Item_Barcode.Focus();
				});
			};
		}

		private void ChnageState(bool state)
		{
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
	}
}
