/*
 * Code-behind for a WPF user control that only loads its paired XAML markup.
 */
using System.Windows;
using DrateMex.Net.Client.ViewModels.Dialogs;

namespace DrateMex.Net.Client.Views.Dialogs
{
    public partial class RequirementWaybill : System.Windows.Controls.UserControl
    {
        public RequirementWaybill()
        {
            InitializeComponent();
        }
    }
}
