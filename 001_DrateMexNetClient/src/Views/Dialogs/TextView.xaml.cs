using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Dialogs
{
	public partial class TextView : UserControl
	{
		public TextView()
		{
			InitializeComponent();
		}
	}
}
