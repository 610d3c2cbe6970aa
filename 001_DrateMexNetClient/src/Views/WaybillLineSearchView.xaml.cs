/*
 * Code-behind for a user control that, once its XAML is loaded, styles the Lines grid with the
 * StyleHelper rules for WaybillLine items.
 */
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;

namespace DrateMex.Net.Client.Views
{
    public partial class WaybillLineSearchView : UserControl
    {
        public WaybillLineSearchView()
        {
            InitializeComponent();
            ApplyStyles();
        }

        public void ApplyStyles()
        {
            StyleHelper.ApplyStyles(typeof(WaybillLine), Lines, App.Current.Resources);
        }
    }
}
