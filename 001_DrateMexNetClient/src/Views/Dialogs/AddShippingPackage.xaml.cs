using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Dialogs
{
	public partial class AddShippingPackage : UserControl
	{
		public AddShippingPackage()
		{
			// Items, OK and TryClose bind to the view model by name.
			InitializeComponent();
		}
	}
}
