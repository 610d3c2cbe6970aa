/*
 * Wires the catalog chooser's keys and focus: Ctrl+D asks the view model to show a description,
 * and each value pushed by Model.Items moves focus to the grid.
 */
using System;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels.Inventory;

namespace DrateMex.Net.Client.Views.Inventory
{
    public partial class CatalogChooser
    {
        public CatalogChooser()
        {
            InitializeComponent();

            KeyDown += (sender, args) => {
                if (args.Key == Key.D && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) {
                    Model.ShowDescription();
                }
            };
            DataContextChanged += (sender, args) => {
                if (Model == null) {
                    return;
                }

                // The subscription is made on each DataContext change, so a newly set view model
                // gets its own focus hook.
                Model.Items.Subscribe(x => Items.Focus());
            };

            // Runs once in the constructor, before any DataContext is set.
            Items.CalculateColumnWidths();
        }

        public ViewModels.Inventory.CatalogChooser Model => DataContext as ViewModels.Inventory.CatalogChooser;
    }
}
