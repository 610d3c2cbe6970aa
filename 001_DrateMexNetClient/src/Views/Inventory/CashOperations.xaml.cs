/*
 * Builds total columns for the Total grid from Items, then rebinds its last column to Amount with
 * currency formatting.
 */
using System.Windows.Data;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.ViewModels.Inventory;

namespace DrateMex.Net.Client.Views.Inventory
{
    public partial class CashOperations
    {
        public CashOperations()
        {
            InitializeComponent();

            Items.BuildTotalColumns(Total, false);
            // Count - 1 assumes BuildTotalColumns left at least one column in Total.
            var last = Total.Columns[Total.Columns.Count - 1];
            ((DataGridTextColumnEx)last).Binding = new Binding("Amount") { Converter = CurrencyConverter.Instance };
        }
    }
}
