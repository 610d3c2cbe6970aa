/*
 * Builds the goods report with NDS view, following the same pattern as the goods report. The
 * constructor loads the XAML, styles Items rows from GoodsReporWithNDSLine and cancels every
 * column sort the grid attempts.
 */
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels.Inventory;

namespace DrateMex.Net.Client.Views.Inventory
{
    /// <summary>
    /// Interaction logic for GoodsReportWithNDS.xaml
    /// </summary>
    public partial class GoodsReportWithNDS : UserControl
    {
        public GoodsReportWithNDS()
        {
            InitializeComponent();
            ApplyStyles();
            Items.Sorting += (sender, args) => args.Handled = true;
        }

        public void ApplyStyles()
        {
            StyleHelper.ApplyStyles(typeof(GoodsReporWithNDSLine), Items, Application.Current.Resources, null);
        }
    }
}
