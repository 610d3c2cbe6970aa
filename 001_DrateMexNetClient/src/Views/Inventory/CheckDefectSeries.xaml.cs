/*
 * Builds the defect series grid from Stock columns filtered by a fixed set of property names, then
 * appends one more reject-status column.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Views.Inventory
{
    public partial class CheckDefectSeries
    {
        public CheckDefectSeries()
        {
            InitializeComponent();

            Items.BuildStockColumns<Stock>(new HashSet<string> { "AddressName", "Barcode", "Product", "Producer", "SerialNumber", "DisplayedQuantity", "RejectStatusName", "WaybillNumber", "DocumentDate" }, false, true);
            // The appended column is bound to RejectStatusName, and its width is measured from a
            // sample string rather than from the data.
            Items.Columns.Add(new DataGridTextColumnEx {
                Header = "Брак",
                Binding = new Binding("RejectStatusName"),
                Width = Items.CalculateWidth("Неизвестно"),
            });
        }
    }
}
