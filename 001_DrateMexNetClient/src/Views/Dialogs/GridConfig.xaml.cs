/*
 * Only builds the XAML-defined layout; the code-behind adds no behavior.
 */
using System.Windows;
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Dialogs
{
    public partial class GridConfig
    {
        public GridConfig()
        {
            InitializeComponent();
        }
    }
}
