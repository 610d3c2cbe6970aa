using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Dialogs
{
	public partial class ActionLogDetails : UserControl
	{
		public ActionLogDetails()
		{
			// The read-only fields and OK bind to ViewModels.Dialogs.ActionLogDetails by name.
			InitializeComponent();
		}
	}
}
