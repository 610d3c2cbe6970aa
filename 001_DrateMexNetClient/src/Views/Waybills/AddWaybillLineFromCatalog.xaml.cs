/*
 * Code-behind for the dialog that adds a waybill line from the catalog, wiring keyboard and focus
 * behaviour to the view model taken from DataContext. When the DataContext changes, it subscribes
 * to the view model's Producers and Products streams and opens the matching drop-down whenever a
 * new value arrives while that box holds keyboard focus, so suggestions show during typing. After
 * loading, focus goes to SupplierCost when an initial product id is set, otherwise to Products.
 * Pressing Enter in Quantity calls the view model's OK and logs its result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;

namespace DrateMex.Net.Client.Views.Waybills
{
    public partial class AddWaybillLineFromCatalog
    {
        public AddWaybillLineFromCatalog()
        {
            InitializeComponent();
            DataContextChanged += (sender, args) => {
                Model.Producers.Subscribe(x => {
                    if (Producers.IsKeyboardFocusWithin) {
                        Producers.IsDropDownOpen = true;
                    }
                });
                Model.Products.Subscribe(x => {
                    if (Products.IsKeyboardFocusWithin) {
                        Products.IsDropDownOpen = true;
                    }
                });
            };
            KatMarking.SelectionChanged += (seder, args) => {
                Model.KatMark.Value = KatMarking.SelectedIndex;
            };

            Loaded += (s, e) => {
                // ContextIdle priority delays the focus call until layout and binding work has
                // finished, so the chosen control is ready to take focus.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
                {
                    if (Model.InitProductId != null) {
                        SupplierCost.Focus();
                    } else {
                        Products.Focus();
                    }
                }));
            };

            Products.GotFocus += ComboBox_GotFocus;
            Producers.GotFocus += ComboBox_GotFocus;

            SupplierCost.GotFocus += TextBox_GotFocus;
            Nds.GotFocus += TextBox_GotFocus;
            ProducerCostWithoutNds.GotFocus += TextBox_GotFocus;
            Quantity.GotFocus += TextBox_GotFocus;
            Quantity.KeyDown += (sender, args) => {
                if (args.Key == Key.Enter) {
                    Util.LogResult(Model.OK());
                }
            };
        }

        public ViewModels.Waybills.AddWaybillLineFromCatalog Model => DataContext as ViewModels.Waybills.AddWaybillLineFromCatalog;

        void ComboBox_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as ComboBox).IsDropDownOpen = true;
        }

        /// <summary>
        /// Selects the whole text on focus, so typing replaces the old value instead of appending
        /// to it.
        /// </summary>
        void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).SelectionStart = 0;
            (sender as TextBox).SelectionLength = (sender as TextBox).Text.Length;
        }
    }
}
