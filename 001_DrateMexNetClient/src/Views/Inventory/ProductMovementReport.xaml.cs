/*
 * Code-behind for a product movement report: it groups the Items grid by document and action date,
 * moves focus from the catalog grid to Items on Enter, and adds select-all checkbox columns to the
 * catalog and address grids.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Data;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels.Inventory;
using Common.Tools;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class ProductMovementReport
	{
		public ProductMovementReport()
		{
			InitializeComponent();

			Items.Items.GroupDescriptions.Add(new PropertyGroupDescription("DocAndActionDate"));
			ApplyStyles();

			// Marking Enter handled keeps the catalog grid from also acting on the key after focus
			// moves to Items.
			Catalogs.PreviewKeyDown += (sender, args) => {
				if (args.Key == Key.Enter) {
					DataGridHelper.Focus(Items);
					args.Handled = true;
				}
			};

			Catalogs.Columns.Insert(0, DataGridHelper.CheckBoxColumn(
				"", nameof(ProductMovementCatalog.Selected), x => {
					Catalogs.Items.OfType<ProductMovementCatalog>().Each(y => y.Selected = x);
				}, false, null));
			GoodsAddresses.Columns.Insert(0, DataGridHelper.CheckBoxColumn(
				"", nameof(ProductMovementAddress.Selected), x => {
					// This header box sets every address of every catalog, not only the rows
					// GoodsAddresses shows.
					Catalogs.Items.OfType<ProductMovementCatalog>()
						.SelectMany(a => a.Addresses)
						.Each(y => y.Selected = x);
				}, false, null));
		}

		public void ApplyStyles()
		{
		}
	}
}
