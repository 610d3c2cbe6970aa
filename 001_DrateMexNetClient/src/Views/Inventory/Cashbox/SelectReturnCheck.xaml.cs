/*
 * Code-behind for two WPF views: one only loads its XAML, the other builds stock grid columns,
 * restyles the grid and legend once loaded, and shows the product description on Ctrl+D.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory;
using SelectStockViewModel = DrateMex.Net.Client.ViewModels.Inventory.Cashbox.SelectStock;

namespace DrateMex.Net.Client.Views.Inventory.Cashbox
{
	public partial class SelectReturnCheck
	{
		public SelectReturnCheck()
		{
			InitializeComponent();
		}
	}

	public partial class SelectStock
	{
		public SelectStock()
		{
			InitializeComponent();
			DataGridHelper.BuildStockColumns<Stock>(Items, ViewModels.Inventory.StockChooser.GetStockVisibility(), true, true);
			Loaded += (sender, args) => { ApplyStyles(); };
			KeyDown += (sender, args) => {
				// The test passes whenever Control is held, even if Shift or Alt are also down.
				if (args.Key == Key.D && (Keyboard.Modifiers & ModifierKeys.Control) != 0) {
					Model.ProductInfo.ShowDescription();
				}
			};
		}

		public SelectStockViewModel Model => DataContext as SelectStockViewModel;

		public void ApplyStyles()
		{
			StyleHelper.ApplyStyles(typeof(Stock), Items, Application.Current.Resources, Legend, null);
			// Removes the legend label named IsRejectLegendItem after styling; First throws if
			// there is no LegendPanel or no such label.
			var legend = Legend.Descendants<LegendPanel>().First();
			var legendItem = legend.Descendants<Label>()
				.First(x => x.Name == "IsRejectLegendItem");
			legend.Children.Remove(legendItem);
		}
	}
}
