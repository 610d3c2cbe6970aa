/*
 * Builds the shelf-life stock grid view: rows are grouped by PeriodMonth, Stock styles are applied
 * to the grid and legend, and one legend entry is then taken out again.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory;

namespace DrateMex.Net.Client.Views.Inventory
{
    /// <summary>
    /// Логика взаимодействия для ShelfLife.xaml
    /// </summary>
    public partial class ShelfLife : UserControl
    {
        public ShelfLife()
        {
            InitializeComponent();
            Items.Items.GroupDescriptions.Add(new PropertyGroupDescription("PeriodMonth"));
            ApplyStyles();
        }

        public void ApplyStyles()
        {
            StyleHelper.ApplyStyles(typeof(Stock), Items, Application.Current.Resources, Legend,
                "ShelfLife");
            //не актуально
            var panel = Legend.Descendants<LegendPanel>().First();
            // Both First calls throw if the legend holds no LegendPanel or no label with this
            // name, so ApplyStyles must have filled the legend first.
            var item = panel.Descendants<Label>().First(x => x.Name == "IsInJunkPeriodLegendItem");
            panel.Children.Remove(item);
        }
    }
}
