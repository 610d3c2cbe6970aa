/*
 * Code-behind for the priority editor. On load it locks the inputs when the login lacks write
 * permission on the reference book. It also moves keyboard entry from the catalog product picker
 * to the value field.
 */
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels.Inventory;
using DrateMex.Net.Client.Models;
using Common.Tools;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class EditPriority : UserControl
	{
		public EditPriority()
		{
			InitializeComponent();
			this.Loaded += (sender, args) => {
				// Loaded can fire before a DataContext is set, and then there is no login to
				// check, so the controls stay editable.
				if (Model == null) return;
				if (!Model.Login.HasWritePermission(PermissionItem.ReferenceBook))
					ToReadonly();
			};
			CatalogProducts.GotFocus += (sender, args) => CatalogProducts.IsDropDownOpen = true;
			CatalogProducts.DropDownClosed += (sender, args) => {
				// Focus moves on only after an item is picked while the keyboard is still in the
				// picker.
				if (CatalogProducts.IsKeyboardFocusWithin && CatalogProducts.SelectedItem != null)
					Item_Value_Value.Focus();
			};
		}

		public ViewModels.Inventory.EditPriority Model => (ViewModels.Inventory.EditPriority)DataContext;

		private void ToReadonly()
		{
			this.Descendants<TextBox>().Each(x => x.IsReadOnly = true);
			this.Descendants<CheckBox>().Each(x => x.IsEnabled = false);
			this.Descendants<ComboBox>().Each(x => x.IsEnabled = false);
			this.Descendants<RadioButton>().Each(x => x.IsEnabled = false);
		}
	}
}
