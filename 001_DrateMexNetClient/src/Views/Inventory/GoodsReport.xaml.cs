/*
 * Code-behind for the goods report views. Each control loads its XAML, applies GoodsReportLine row
 * styles to the Items grid and turns off the grid's own sorting. GoodsReportDaySales reuses
 * GoodsReport unchanged. GoodsReportDocumentDate adds a hyperlink that opens a virtual Url, which
 * GoodsReportDocumentDateDetailsDaySales overrides.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.ViewModels.Inventory;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Views.Inventory
{
    /// <summary>
    /// Interaction logic for GoodsReport.xaml
    /// </summary>
    public partial class GoodsReport : UserControl
    {
        public GoodsReport()
        {
            InitializeComponent();
            ApplyStyles();
            // Marking Sorting as handled stops the DataGrid from reordering rows on a header
            // click, so rows keep the order the model supplies.
            Items.Sorting += (sender, args) => args.Handled = true;
        }

        public void ApplyStyles()
        {
            StyleHelper.ApplyStyles(typeof(GoodsReportLine), Items, Application.Current.Resources, null);
        }
    }

    public class GoodsReportDaySales : GoodsReport
    {
    }

    public partial class GoodsReportDocumentDate : UserControl
    {
        public GoodsReportDocumentDate()
        {
            InitializeComponent();
            ApplyStyles();
            Items.Sorting += (sender, args) => args.Handled = true;
        }

        public virtual string Url => "http://wiki.example/projects/doc/wiki/%D0%9E%D1%82%D1%87%D0%B5%D1%82%D1%8B_%D0%B2_%D0%BF%D1%80%D0%BE%D0%B3%D1%80%D0%B0%D0%BC%D0%BC%D0%B5#9%D0%A2%D0%BE%D0%B2%D0%B0%D1%80%D0%BD%D1%8B%D0%B9-%D0%BE%D1%82%D1%87%D0%B5%D1%82";

        public void ApplyStyles()
        {
            StyleHelper.ApplyStyles(typeof(GoodsReportLine), Items, Application.Current.Resources, null);
        }

        private void hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute lets the shell open the URL in the default browser; without it,
            // Process.Start would try to run the URL as an executable.
            Process.Start(new ProcessStartInfo(Url) { UseShellExecute = true });
        }
    }


    public class GoodsReportDocumentDateDetailsDaySales : GoodsReportDocumentDate
    {
        public override string Url => "http://wiki.example/projects/doc/wiki/%D0%9E%D1%82%D1%87%D0%B5%D1%82%D1%8B_%D0%B2_%D0%BF%D1%80%D0%BE%D0%B3%D1%80%D0%B0%D0%BC%D0%BC%D0%B5#9%D0%A2%D0%BE%D0%B2%D0%B0%D1%80%D0%BD%D1%8B%D0%B9-%D0%BE%D1%82%D1%87%D0%B5%D1%82";
    }
}
