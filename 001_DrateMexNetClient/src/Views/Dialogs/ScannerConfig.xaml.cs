/*
 * Builds the dialog's XAML content and focuses the control itself once loaded, which Focusable
 * allows.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Dialogs
{
    public partial class ScannerConfig : UserControl
    {
        public ScannerConfig()
        {
            InitializeComponent();
            Focusable = true;
            Loaded += (sender, args) => Focus();
        }
    }
}
