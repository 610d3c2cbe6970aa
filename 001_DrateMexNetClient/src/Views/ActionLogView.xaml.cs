using System.Windows.Controls;

namespace DrateMex.Net.Client.Views
{
	public partial class ActionLogView : UserControl
	{
		public ActionLogView()
		{
			// The filters, buttons and grid bind to ViewModels.ActionLog by name; SearchText is taken by its
			// SearchBehavior.
			InitializeComponent();
		}
	}
}
