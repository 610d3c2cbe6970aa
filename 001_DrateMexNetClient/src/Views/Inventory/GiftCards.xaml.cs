/*
 * Builds the gift card view. After the XAML loads, the Items and Lines grids get computed column
 * widths, and Lines rows are styled from GiftCard with a Legend under the GiftCard key.
 */
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Views.Inventory
{
    /// <summary>
    /// Interaction logic for GiftCards.xaml
    /// </summary>
    public partial class GiftCards : UserControl
    {
        public GiftCards()
        {
            InitializeComponent();
            Items.CalculateColumnWidths();
            Lines.CalculateColumnWidths();
            StyleHelper.ApplyStyles(typeof(GiftCard), Lines, Application.Current.Resources, Legend, "GiftCard");
        }
    }
}
