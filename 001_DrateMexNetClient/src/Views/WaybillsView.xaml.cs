/*
 * Code-behind for the waybills list: it builds the totals-row columns from the Waybills grid,
 * applies the Waybill styles along with the Legend, and routes the grid's Delete command to the
 * view model through the Commands handlers.
 */
using System.Windows.Controls;
using System.Windows.Input;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;

namespace DrateMex.Net.Client.Views
{
    public partial class WaybillsView : UserControl
    {
        public WaybillsView()
        {
            InitializeComponent();
            DataGridHelper.BuildWaybillTotalColumns(Waybills, DgWaybillsTotal);
            ApplyStyles();
            Waybills.CommandBindings.Add(
                new CommandBinding(DataGrid.DeleteCommand,
                    Commands.DoInvokeViewModel,
                    Commands.CanInvokeViewModel));
        }

        public void ApplyStyles()
        {
            StyleHelper.ApplyStyles(typeof(Waybill), Waybills, App.Current.Resources, Legend);
        }
    }
}
