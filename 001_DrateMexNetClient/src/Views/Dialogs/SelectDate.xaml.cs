/*
 * Dialog view code-behind that only builds its XAML-defined content.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Dialogs
{
    public partial class SelectDate : UserControl
    {
        public SelectDate()
        {
            InitializeComponent();
        }
    }
}
