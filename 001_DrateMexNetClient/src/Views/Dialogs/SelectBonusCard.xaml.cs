/*
 * Dialog view code-behind that only builds its XAML-defined content at construction.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Dialogs
{
    public partial class SelectBonusCard : UserControl
    {
        public SelectBonusCard()
        {
            InitializeComponent();
        }
    }
}
