/*
 * Code-behind for a dialog that searches within a pharmacy order by retail cost. On load it
 * focuses the cost box and selects its text, and Enter there moves focus to the Items grid. The
 * constructor makes the grid editable and sizes its columns. It then styles the grid with the
 * OrderedStock rules and a legend, and drops the reject item from that legend.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using DrateMex.Net.Client.Controls.Behaviors;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels.Dialogs;

namespace DrateMex.Net.Client.Views.Dialogs
{
    /// <summary>
    /// Поиск Цены реализации внутри заказа Аптеке
    /// </summary>
    public partial class FindByRetailCostDialog
    {
        public FindByRetailCostDialog()
        {
            InitializeComponent();

            // Selecting all the text lets the user overwrite the previous value by typing.
            Loaded += (sender, args) => {
                RetailCostStr.Focus();
                RetailCostStr.SelectAll();
            };

            KeyDown += (sender, args) => {
                // Enter only moves focus while the cost box itself has focus, so Enter pressed in
                // the grid is left alone.
                if (args.Key == Key.Enter && RetailCostStr.IsFocused) {
                    Items.Focus();
                }
            };

            new Editable(null).Attach(Items);
            DataGridHelper.CalculateColumnWidths(Items);
            ApplyStyles();
        }

        public DrateMex.Net.Client.ViewModels.Dialogs.FindByRetailCostDialog Model
        {
            // Using as returns null instead of throwing when the DataContext is some other type or
            // not yet set.
            get { return DataContext as DrateMex.Net.Client.ViewModels.Dialogs.FindByRetailCostDialog; }
        }

        public void ApplyStyles()
        {
                StyleHelper.ApplyStyles(
                    typeof(ViewModels.Inventory.OrderedStock),
                    Items,
                    Application.Current.Resources,
                    Legend,
                    null);
                // Both First calls throw InvalidOperationException if the Legend has no
                // LegendPanel or no label named IsRejectLegendItem, so both must exist once
                // StyleHelper has run.
                var control = Legend.Descendants<Client.Controls.LegendPanel>().First();
                var value = control.Descendants<Label>().First(x => x.Name == "IsRejectLegendItem");
                control.Children.Remove(value);
        }
    }
}
