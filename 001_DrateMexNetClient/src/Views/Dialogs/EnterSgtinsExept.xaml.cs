using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels.Dialogs;
using System.Windows.Controls;
using static DrateMex.Net.Client.ViewModels.Dialogs.EnterSgtinsExept;

namespace DrateMex.Net.Client.Views.Dialogs
{
    public partial class EnterSgtinsExept : UserControl
    {
        public EnterSgtinsExept()
        {
            InitializeComponent();
            // Passes the SgtinScanItem type, the SgtinScanItems control, the application resources
            // and Legend to StyleHelper.ApplyStyles after the layout loads.
            StyleHelper.ApplyStyles(typeof(SgtinScanItem), SgtinScanItems, System.Windows.Application.Current.Resources, Legend, null);
        }
    }
}
