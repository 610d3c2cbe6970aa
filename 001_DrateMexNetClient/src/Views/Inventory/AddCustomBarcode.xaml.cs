/*
 * Code-behind that makes the barcode dialog usable from the keyboard. The catalog combo box gets
 * focus on open, and it opens its drop-down on focus and whenever the model publishes new catalogs
 * while the user is typing in it. Enter in the combo box confirms the dialog through the
 * view-model.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels.Inventory;

namespace DrateMex.Net.Client.Views.Inventory
{
    /// <summary>
    /// Interaction logic for AddCustomBarcode.xaml
    /// </summary>
    public partial class AddCustomBarcode
    {
        public AddCustomBarcode()
        {
            InitializeComponent();
            // The subscription is made when the data context arrives, since Model is only the
            // view-model after that. The drop-down reopens only while keyboard focus is inside the
            // combo box, so a list refresh does not pop it open when the user has moved to another
            // control.
            DataContextChanged += (sender, args) => {
                Model.Catalogs.Subscribe(x => {
                    if (Catalogs.IsKeyboardFocusWithin)
                        Catalogs.IsDropDownOpen = true;
                });
            };
            Catalogs.GotFocus += ComboBox_GotFocus;
            // Enter confirms straight from the combo box, so the user does not have to tab to a
            // button.
            Catalogs.KeyDown += (sender, args) => {
                if (args.Key == Key.Enter)
                    Model.OK();
            };
            Catalogs.Focus();
        }

        public ViewModels.Inventory.AddCustomBarcode Model => DataContext as ViewModels.Inventory.AddCustomBarcode;

        private void ComboBox_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as ComboBox).IsDropDownOpen = true;
        }
    }
}
