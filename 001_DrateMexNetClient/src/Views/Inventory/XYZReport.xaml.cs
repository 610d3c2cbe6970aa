/*
 * XYZ report view, a UserControl whose code-behind only loads its XAML.
 */
using System.Windows.Controls;
using DrateMex.Net.Client.ViewModels.Inventory;

namespace DrateMex.Net.Client.Views.Inventory
{
    /// <summary>
    /// Логика взаимодействия для XYZReport.xaml
    /// </summary>
    public partial class XYZReport : UserControl
    {
        public XYZReport()
        {
            InitializeComponent();
        }
    }
}
