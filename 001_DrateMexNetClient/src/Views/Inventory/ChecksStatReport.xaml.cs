/*
 * Sets up a checks statistics report whose totals grid mirrors the Items grid. On every data
 * context change it rebuilds the Total grid's columns through BuildTotalColumns and then rebinds
 * each DataGridTextColumnEx by its SortMemberPath. Money fields get CurrencyConverter, the markup
 * percent gets a two-decimal format such as 12.50, and names and counts bind as they are. Columns
 * of other types, or with a sort path matching none of the listed names, keep the binding
 * BuildTotalColumns gave them.
 */
using System.Windows.Controls;
using System.Windows.Data;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels.Inventory;
using Common.Tools;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class ChecksStatReport : UserControl
	{
		public ChecksStatReport()
		{
			InitializeComponent();
			// Runs on every data context change, including a change to null, so the total columns
			// are rebuilt each time.
			DataContextChanged += (sender, args) => {
				DataGridHelper.BuildTotalColumns(Items, Total, false);
				Total.Columns.Each(x => {
					if (x is DataGridTextColumnEx) {
						if (x.SortMemberPath == "AddressName") {
							((DataGridTextColumnEx)x).Binding = new Binding("AddressName");
						}
						else if(x.SortMemberPath == "ChecksCount") {
							((DataGridTextColumnEx)x).Binding = new Binding("ChecksCount");
						}
						else if(x.SortMemberPath == "ChecksCountPerDay") {
							((DataGridTextColumnEx)x).Binding = new Binding("ChecksCountPerDay");
						}
						else if (x.SortMemberPath == "SuppliedAmount") {
							((DataGridTextColumnEx)x).Binding = new Binding("SuppliedAmount") { Converter = CurrencyConverter.Instance };
						}
						else if (x.SortMemberPath == "SuppliedRetailAmount") {
							((DataGridTextColumnEx)x).Binding = new Binding("SuppliedRetailAmount") { Converter = CurrencyConverter.Instance };
						}
						else if (x.SortMemberPath == "SupplierStockAmount") {
							((DataGridTextColumnEx)x).Binding = new Binding("SupplierStockAmount") { Converter = CurrencyConverter.Instance };
						}
						else if (x.SortMemberPath == "RetailStockAmount") {
							((DataGridTextColumnEx)x).Binding = new Binding("RetailStockAmount") { Converter = CurrencyConverter.Instance };
						}
						else if(x.SortMemberPath == "ProductsCount") {
							((DataGridTextColumnEx)x).Binding = new Binding("ProductsCount");
						}
						else if (x.SortMemberPath == "RetailSUM") {
							((DataGridTextColumnEx)x).Binding = new Binding("RetailSUM") { Converter = CurrencyConverter.Instance };
						}
						else if (x.SortMemberPath == "ProfitSum") {
							((DataGridTextColumnEx)x).Binding = new Binding("ProfitSum") { Converter = CurrencyConverter.Instance };
						}
						else if (x.SortMemberPath == "RetailMarkupPercent") {
							((DataGridTextColumnEx)x).Binding = new Binding("RetailMarkupPercent") { StringFormat = "0.00" };
						}
						else if (x.SortMemberPath == "DiscountSUM") {
							((DataGridTextColumnEx)x).Binding = new Binding("DiscountSUM") { Converter = CurrencyConverter.Instance };
						}
					}
				});
			};
		}

		/// <summary>
		/// Read from DataContext on each access; yields null when the context is not a
		/// ChecksStatReport view model.
		/// </summary>
		public ViewModels.Inventory.ChecksStatReport Model => DataContext as ViewModels.Inventory.ChecksStatReport;
	}
}
