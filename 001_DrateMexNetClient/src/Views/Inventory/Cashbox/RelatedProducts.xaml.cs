/*
 * Related products view that shows the current product's description on Ctrl+D through its view
 * model.
 */
using System.Windows.Input;
using DrateMex.Net.Client.ViewModels.Inventory.Cashbox;

namespace DrateMex.Net.Client.Views.Inventory.Cashbox
{
    public partial class RelatedProducts
    {
        public RelatedProducts()
        {
            InitializeComponent();
            KeyDown += (sender, args) => {
                    // The check only tests that Ctrl is among the modifiers, so Ctrl+Shift+D also
                    // matches.
                    if (args.Key == Key.D && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
                        Model.ProductInfo.ShowDescription();
                };
        }

        public DrateMex.Net.Client.ViewModels.Inventory.Cashbox.RelatedProducts Model => DataContext as DrateMex.Net.Client.ViewModels.Inventory.Cashbox.RelatedProducts;
    }
}
