/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Dialogs
{
    public partial class EnterBarcodeManually : UserControl
    {
        public EnterBarcodeManually()
        {
            InitializeComponent();
        }
    }
}
