/*
 * Code-behind for the product inquiry dialog. When a view-model is attached, every value its
 * Products stream publishes reopens the product combo box's drop-down while keyboard focus is
 * inside it. Focusing the combo box also opens the list, so matches show up as the user types.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory;

namespace DrateMex.Net.Client.Views.Inventory
{
    /// <summary>
    /// Interaction logic for AddProductInquiry.xaml
    /// </summary>
    public partial class AddProductInquiry
    {
        public AddProductInquiry()
        {
            InitializeComponent();
            DataContextChanged += (sender, args) =>
            {
                Model.Products.Subscribe(x =>
                {
                    if (Products.IsKeyboardFocusWithin)
                        Products.IsDropDownOpen = true;
                });
            };
            Products.GotFocus += ComboBox_GotFocus;
        }

        public ViewModels.Inventory.AddProductInquiry Model => DataContext as ViewModels.Inventory.AddProductInquiry;

        private void ComboBox_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as ComboBox).IsDropDownOpen = true;
        }
    }
}
