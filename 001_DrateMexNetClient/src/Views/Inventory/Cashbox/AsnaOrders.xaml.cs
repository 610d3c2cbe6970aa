/*
 * Asna orders view that styles its Items grid and Legend by the AsnaOrder model type once the XAML
 * is loaded.
 */
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory.Cashbox;
using Common.Tools;

namespace DrateMex.Net.Client.Views.Inventory.Cashbox
{
    public partial class AsnaOrders
    {
        public AsnaOrders()
        {
            InitializeComponent();
            // Must run after InitializeComponent, which creates Items and Legend.
            StyleHelper
                .ApplyStyles(typeof(AsnaOrder), Items, System.Windows.Application.Current.Resources, Legend);
        }
    }
}
