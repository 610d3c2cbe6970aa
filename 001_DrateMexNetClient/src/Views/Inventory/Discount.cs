/*
 * Sets the keyboard flow of the discount entry. On load, Value is focused with its text selected.
 * Enter then moves to the Rounding drop-down and opens it, and Escape there returns to Value.
 */
namespace DrateMex.Net.Client.Views.Inventory
{
    using System.ComponentModel.Composition;
    using System.Reactive.Disposables;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for Discount.xaml
    /// </summary>
    public partial class Discount : UserControl
    {
        public Discount()
        {
            InitializeComponent();
            Loaded += (sender, args) =>
            {
                Value.Focus();
                Value.SelectAll();
            };
            Value.KeyDown += (sender, args) =>
            {
                if (args.Key == Key.Return)
                {
                    Rounding.Focus();
                    Rounding.IsDropDownOpen = true;
                    // Marked handled, so the Return press goes no further once focus has moved.
                    args.Handled = true;
                }
            };
            Rounding.KeyDown += (sender, args) =>
            {
                // Escape is not marked handled, so it still reaches other handlers after focus
                // returns to Value.
                if (args.Key == Key.Escape) {
                    Value.Focus();
                    Value.SelectAll();
                }
            };
        }
    }
}
