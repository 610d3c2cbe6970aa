/*
 * Code-behind for the storage shelf editor. When loaded, it focuses and selects the Value box. If
 * the data context is an EditDiscountCard whose CanWrite is false, its inputs become read-only.
 */
using System.Windows.Controls;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels;
using DrateMex.Net.Client.ViewModels.Dialogs;
using Common.Tools;
using static DrateMex.Net.Client.Helpers.DataGridHelper;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class EditStorageShelf
	{
		public EditStorageShelf()
		{
			InitializeComponent();
			Loaded += (sender, args) => {
				Value.Focus();
				Value.SelectAll();

				if (!(DataContext is EditDiscountCard model))
					return;
				if (!model.CanWrite) {
					ToReadonly();
				}
			};
		}

		/// <summary>
		/// This affects only the text boxes and check boxes found under this view.
		/// </summary>
		void ToReadonly()
		{
			WpfHelper.Descendants<TextBox>(this)
				.Each(x => x.IsReadOnly = true);
			WpfHelper.Descendants<CheckBox>(this)
				.Each(x => x.IsEnabled = false);
		}
	}
}
