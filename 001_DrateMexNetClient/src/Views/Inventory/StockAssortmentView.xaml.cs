/*
 * Builds the stock assortment screen. Stock columns follow the visibility from the view model,
 * address totals get their columns, and marking documents are grouped by description. Stock and
 * StockAction styles share one legend. Enter in the catalog list moves focus to the stocks grid
 * and Escape moves it back, so the keyboard alone switches between the two.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory;
using DrateMex.Net.Client.ViewModels.Parts;
using Common.Tools;

namespace DrateMex.Net.Client.Views.Inventory
{
    public partial class StockAssortmentView : UserControl
    {
        public StockAssortmentView()
        {
            InitializeComponent();
            DataGridHelper.BuildStockColumns<Stock>(Stocks, StockAssortment.GetStockVisibility(), useSerialNumber: true);

            DataGridHelper.BuildStockAddressesTotalColumns(StockAddresses, StockAddressesTotal);

            MarkingDocs.Items.GroupDescriptions.Add(new PropertyGroupDescription("DocumentDescription"));

            ApplyStyles();
            // PreviewKeyDown runs before the focused control handles the key, and setting Handled
            // keeps Enter from also acting in the catalog list.
            Catalogs.PreviewKeyDown += (sender, args) => {
                if (args.Key == System.Windows.Input.Key.Enter) {
                    DataGridHelper.Focus(Stocks);
                    args.Handled = true;
                }
            };
            Stocks.PreviewKeyDown += (sender, args) => {
                if (args.Key == System.Windows.Input.Key.Escape) {
                    DataGridHelper.Focus(Catalogs);
                    args.Handled = true;
                }
            };
        }

        public void ApplyStyles()
        {
            StyleHelper.ApplyStyles(typeof(Stock), Stocks, Application.Current.Resources, Legend);
            StyleHelper.ApplyStyles(typeof(StockAction), StockActions, Application.Current.Resources, Legend);
        }
    }
}
