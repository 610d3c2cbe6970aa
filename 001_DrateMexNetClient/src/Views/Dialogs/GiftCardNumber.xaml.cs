/*
 * Builds the gift card number dialog and puts keyboard focus in the Number field once the window
 * has loaded.
 */
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.ViewModels.Dialogs;

namespace DrateMex.Net.Client.Views.Dialogs {
    public partial class GiftCardNumber {
        public GiftCardNumber()
        {
            InitializeComponent();
            Loaded += (sender, args) => {
                Number.Focus();
            };
        }
    }
}
