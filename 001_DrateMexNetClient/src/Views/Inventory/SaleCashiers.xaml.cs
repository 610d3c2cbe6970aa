/*
 * Code-behind for a sales grid with a totals grid: whenever DataContext changes, it reads the
 * SaleCashiers view model, may add bonus columns to Lines, builds the Total grid's columns, then
 * rebinds chosen Total columns so quantity shows two decimals and money sums go through
 * CurrencyConverter. Nothing happens while the DataContext is not that view model.
 */
using System.Windows.Controls;
using System.Windows.Data;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels.Inventory;
using Common.Tools;

namespace DrateMex.Net.Client.Views.Inventory
{
    /// <summary>
    /// Логика взаимодействия для SaleCashiers.xaml
    /// </summary>
    public partial class SaleCashiers : UserControl
    {
        /// <summary>
        /// Null while DataContext is unset or of another type, and then the handler below does
        /// nothing.
        /// </summary>
        public ViewModels.Inventory.SaleCashiers Model => DataContext as ViewModels.Inventory.SaleCashiers;

        public SaleCashiers()
        {
            InitializeComponent();
            // The bonus flag lives on the view model, reachable only through DataContext, so the
            // columns are built when it changes rather than in the constructor.
            DataContextChanged += (sender, args) =>
            {
                if (Model != null) {
                    if (Model.IsShowBonusColumn)
                        DataGridHelper.BuildBonusColumns(Lines);

                    // BuildTotalColumns is handed Lines after any bonus columns were added to it.
                    DataGridHelper.BuildTotalColumns(Lines, Total);
                    // Only DataGridTextColumnEx columns whose SortMemberPath exactly matches one
                    // of the listed names are rebound; any other column keeps the binding it
                    // already had.
                    Total.Columns.Each(x => {
                        // Quantity binds to its plain value with format "0.00", so 3 shows as 3.00
                        // and 2.456 as 2.46; each money column instead binds to the Value member
                        // of its sum, for example SupplySum.Value, passed through the shared
                        // CurrencyConverter.Instance.
                        if (x is DataGridTextColumnEx && x.SortMemberPath == "Quantity") 
                            ((DataGridTextColumnEx)x).Binding = new Binding("Quantity") {
                                StringFormat = "0.00"
                            };
                        else if (x is DataGridTextColumnEx && x.SortMemberPath == "SupplySum") 
                            ((DataGridTextColumnEx)x).Binding = new Binding("SupplySum.Value") {
                                Converter = CurrencyConverter.Instance
                            };
                        else if (x is DataGridTextColumnEx && x.SortMemberPath == "RetailSum")
                            ((DataGridTextColumnEx)x).Binding = new Binding("RetailSum.Value") {
                                Converter = CurrencyConverter.Instance
                            };
                        else if (x is DataGridTextColumnEx && x.SortMemberPath == "DiscountSum")
                            ((DataGridTextColumnEx)x).Binding = new Binding("DiscountSum.Value") {
                                Converter = CurrencyConverter.Instance
                            };
                        else if (x is DataGridTextColumnEx && x.SortMemberPath == "Sum")
                            ((DataGridTextColumnEx)x).Binding = new Binding("Sum.Value") {
                                Converter = CurrencyConverter.Instance
                            };
                        else if (x is DataGridTextColumnEx && x.SortMemberPath == "StockSum")
                            ((DataGridTextColumnEx)x).Binding = new Binding("StockSum.Value") {
                                Converter = CurrencyConverter.Instance
                            };
                        else if (x is DataGridTextColumnEx && x.SortMemberPath == "FreeSaleSum")
                            ((DataGridTextColumnEx)x).Binding = new Binding("FreeSaleSum.Value") {
                                Converter = CurrencyConverter.Instance
                            };
                        else if (x is DataGridTextColumnEx && x.SortMemberPath == "MarkupBonusSum")
                            ((DataGridTextColumnEx)x).Binding = new Binding("MarkupBonusSum.Value") {
                                Converter = CurrencyConverter.Instance
                            };
                        else if (x is DataGridTextColumnEx && x.SortMemberPath == "JunkBonusSum")
                            ((DataGridTextColumnEx)x).Binding = new Binding("JunkBonusSum.Value") {
                                Converter = CurrencyConverter.Instance
                            };
                        else if (x is DataGridTextColumnEx && x.SortMemberPath == "EmployeeBonusSum")
                            ((DataGridTextColumnEx)x).Binding = new Binding("EmployeeBonusSum.Value") {
                                Converter = CurrencyConverter.Instance
                            };
                        else if (x is DataGridTextColumnEx && x.SortMemberPath == "RevenueShareSum")
                            ((DataGridTextColumnEx)x).Binding = new Binding("RevenueShareSum.Value") {
                                Converter = CurrencyConverter.Instance
                            };
                    });
                }
            };
        }
    }
}
