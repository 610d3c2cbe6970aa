/*
 * Code-behind that only loads the view's XAML.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class AddMinimumResidue : UserControl
	{
		public AddMinimumResidue()
		{
			InitializeComponent();
		}
	}
}
