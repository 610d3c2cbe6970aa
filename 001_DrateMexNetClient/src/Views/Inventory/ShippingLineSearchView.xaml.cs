/*
 * Sets up the shipping line search grid with the shared product search columns, serial numbers and
 * one extra column.
 */
using System.Windows.Controls;
using System.Windows.Data;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Views.Inventory
{
    public partial class ShippingLineSearchView : UserControl
    {
        public ShippingLineSearchView()
        {
            InitializeComponent();
            DataGridHelper.BuildProductSearhColumns(
                Lines,
                new DataGridTextColumn[] {
                    new DataGridTextColumnEx {
                        // Shows each line's counterparty name with address, read through the row's
                        // Doc, and takes a star share of 20 in the leftover width.
                        Header = "Контрагент",
                        Binding = new Binding("Doc.ShipToNameWithAddress"),
                        Width = new DataGridLength(20, DataGridLengthUnitType.Star),
                    }
                },
                useSerialNumber: true);
        }
    }
}
