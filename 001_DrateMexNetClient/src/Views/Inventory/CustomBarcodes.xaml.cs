/*
 * Adds a leading selection column to the custom barcodes grid, whose header checkbox can tick or
 * untick every listed barcode at once.
 */
using System.Linq;
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using static Common.Tools.CollectionExtention;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class CustomBarcodes : UserControl
	{
		public CustomBarcodes()
		{
			InitializeComponent();
			// The callback receives the header's checked state and copies it into Selected on each
			// CustomBarcode row now in the grid.
			Items.Columns.Insert(0, DataGridHelper.CheckBoxColumn(
				"",
				"Selected",
				x => Items.Items.OfType<Models.Inventory.CustomBarcode>().Each(y => y.Selected = x), true));
		}

		public ViewModels.Inventory.CustomBarcodes Model => DataContext as ViewModels.Inventory.CustomBarcodes;
	}
}
