/*
 * WPF user control code-behind with no logic beyond loading its paired XAML.
 */
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels.Dialogs;

namespace DrateMex.Net.Client.Views.Dialogs
{
    public partial class RequirementNegotiationProtocol : System.Windows.Controls.UserControl
    {
        public RequirementNegotiationProtocol()
        {
            // Builds the element tree from the XAML; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
