/*
 * Code-behind that only loads the layout defined in XAML.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Inventory
{
    public partial class Recipe : UserControl
    {
        public Recipe()
        {
            InitializeComponent();
        }
    }
}
