/*
 * Code-behind for a WPF user control; its content comes entirely from the paired XAML markup.
 */
using System.Windows;
using DrateMex.Net.Client.ViewModels.Dialogs;

namespace DrateMex.Net.Client.Views.Dialogs
{
    public partial class ReplaceMarkupProduct : System.Windows.Controls.UserControl
    {
        public ReplaceMarkupProduct()
        {
            InitializeComponent();
        }
    }
}
