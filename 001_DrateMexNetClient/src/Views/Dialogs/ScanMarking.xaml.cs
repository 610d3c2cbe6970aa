/*
 * Dialog view code-behind that builds its XAML content and gives TryClose keyboard focus once
 * loaded.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Dialogs
{
    public partial class ScanMarking : UserControl
    {
        public ScanMarking()
        {
            InitializeComponent();
            Loaded += (sender, arg) => {
                TryClose.Focus();
            };
        }
    }
}
