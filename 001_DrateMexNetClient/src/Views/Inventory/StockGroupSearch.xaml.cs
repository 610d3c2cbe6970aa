/*
 * Sets up the stock group search grid with stock columns from the view model's visibility and a
 * leading checkbox column.
 */
using System.Linq;
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory;
using Common.Tools;

namespace DrateMex.Net.Client.Views.Inventory
{
    /// <summary>
    /// Логика взаимодействия для StockGroupSearch.xaml
    /// </summary>
    public partial class StockGroupSearch : UserControl
    {
        public StockGroupSearch()
        {
            InitializeComponent();
            DataGridHelper
                .BuildStockColumns<Stock>(Items, ViewModels.Inventory.StockGroupSearch.GetStockVisibility(), useSerialNumber: true);

            // Index 0 puts it before the built columns. The callback copies the value it gets into
            // Selected on every Stock item in the grid.
            Items.Columns.Insert(0, DataGridHelper.CheckBoxColumn("", "Selected", x => {
                Items.Items.OfType<Stock>().Each(y => y.Selected = x);
            }));
        }
    }
}
