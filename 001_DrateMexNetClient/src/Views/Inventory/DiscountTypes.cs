/*
 * Code-behind for the discount types view; the constructor only calls InitializeComponent, so
 * layout and bindings come from XAML.
 */
namespace DrateMex.Net.Client.Views.Inventory
{
    using System.ComponentModel.Composition;
    using System.Windows.Controls;
    using DrateMex.Net.Client.Models;
    using DrateMex.Net.Client.ViewModels.Inventory;

    /// <summary>
    /// Interaction logic for DiscountTypes.xaml
    /// </summary>
    public partial class DiscountTypes : UserControl
    {
        public DiscountTypes()
        {
            InitializeComponent();
        }
    }
}
