/*
 * Forwards Escape presses in the stock chooser to its view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DrateMex.Net.Client.ViewModels.Inventory;

namespace DrateMex.Net.Client.Views.Inventory
{
    public partial class CatalogStockChooser
    {
        public CatalogStockChooser()
        {
            InitializeComponent();

            KeyDown += (sender, args) => {
                if (args.Key == Key.Escape) {
                    Model.ESCPressed();
                    // Marking Escape handled stops it from reaching parent handlers once the view
                    // model has dealt with it.
                    args.Handled = true;
                }
            };
        }

        public ViewModels.Inventory.CatalogStockChooser Model => DataContext as ViewModels.Inventory.CatalogStockChooser;
    }
}
