/*
 * Dialog view code-behind that only builds its XAML-defined content.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Dialogs
{
    public partial class SelfClose : UserControl
    {
        public SelfClose()
        {
            InitializeComponent();
        }
    }
}
