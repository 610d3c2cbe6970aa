/*
 * A document filter control that only loads its XAML.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Inventory
{
    public partial class SimpleDocFilter : UserControl
    {
        public SimpleDocFilter()
        {
            InitializeComponent();
        }
    }
}
