/*
 * Code-behind for the supplier return editor: once loaded, it makes every text box read-only when
 * the bound login lacks write permission on returns to suppliers.
 */
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory;
using Common.Tools;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class EditReturnToSupplierDoc : UserControl
	{
		public EditReturnToSupplierDoc()
		{
			InitializeComponent();
			this.Loaded += (sender, args) => {
				if (!(DataContext is ViewModels.Inventory.EditReturnToSupplierDoc model))
					return;

				if (!model.Login.HasWritePermission(PermissionItem.ReturnToSupplier))
					this.Descendants<TextBox>().Each(x => x.IsReadOnly = true);
			};
		}
	}
}
