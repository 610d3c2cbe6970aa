/*
 * Code-behind for the internet orders view, whose constructor only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.ViewModels.Inventory;

namespace DrateMex.Net.Client.Views.Inventory
{
    public partial class InternetOrders : UserControl
    {
        public InternetOrders()
        {
            InitializeComponent();
        }
    }
}
