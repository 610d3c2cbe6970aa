/*
 * Code-behind that gives the package dialog keyboard-friendly defaults. The catalog combo box
 * takes focus once loading finishes and opens its list on focus or when the model publishes
 * catalogs. The quantity box selects its whole text on focus.
 */
using System;
using System.Reactive;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Views.Inventory
{
    /// <summary>
    /// Interaction logic for AddPackage.xaml
    /// </summary>
    public partial class AddPackage
    {
        public AddPackage()
        {
            InitializeComponent();
            DataContextChanged += (sender, args) => {
                Model.Catalogs.Subscribe(x => {
                    if (Catalogs.IsKeyboardFocusWithin)
                        Catalogs.IsDropDownOpen = true;
                });
            };
            // Focus is posted at ContextIdle so it runs after loading and layout work queued at
            // higher priority have finished.
            Loaded += (s, e) => Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new System.Action(() => Catalogs.Focus()));
            Catalogs.GotFocus += ComboBox_GotFocus;
            Quantity.GotFocus += TextBox_GotFocus;
        }

        public ViewModels.Inventory.AddPackage Model => DataContext as ViewModels.Inventory.AddPackage;

        private void ComboBox_GotFocus(object sender, RoutedEventArgs e)
        {
            ((ComboBox)sender).IsDropDownOpen = true;
        }

        /// <summary>
        /// Selecting the whole text means the first keystroke replaces the current quantity instead
        /// of adding digits to it.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            var box = (TextBox)sender;
            box.SelectionStart = 0;
            box.SelectionLength = box.Text.Length;
        }
    }
}
