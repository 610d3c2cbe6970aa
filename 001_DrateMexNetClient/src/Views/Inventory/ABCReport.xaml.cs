/*
 * Code-behind for the ABC report view; it only builds the visual tree declared in its XAML and
 * holds no logic.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DrateMex.Net.Client.Views.Inventory
{
    /// <summary>
    /// Interaction logic for ABCReport.xaml
    /// </summary>
    public partial class ABCReport
    {
        public ABCReport()
        {
            InitializeComponent();
        }
    }
}
