/*
 * Code-behind for the discount cards view; the constructor only loads the XAML-defined content.
 */
namespace DrateMex.Net.Client.Views.Inventory
{
    using System.ComponentModel.Composition;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for DiscountCards.xaml
    /// </summary>
    public partial class DiscountCards : UserControl
    {
        public DiscountCards()
        {
            InitializeComponent();
        }
    }
}
