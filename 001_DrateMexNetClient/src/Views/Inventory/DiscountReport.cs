/*
 * Code-behind for the discount report view; the constructor only calls InitializeComponent, so
 * layout and bindings come from XAML.
 */
namespace DrateMex.Net.Client.Views.Inventory
{
    using System.ComponentModel.Composition;
    using System.Windows.Controls;
    using DrateMex.Net.Client.Models;
    using DrateMex.Net.Client.ViewModels.Inventory;

    /// <summary>
    /// Interaction logic for DiscountReport.xaml
    /// </summary>
    public partial class DiscountReport : UserControl
    {
        public DiscountReport()
        {
            InitializeComponent();
        }
    }
}
