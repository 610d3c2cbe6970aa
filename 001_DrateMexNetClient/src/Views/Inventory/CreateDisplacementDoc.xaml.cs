/*
 * Code-behind for the displacement document view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class CreateDisplacementDoc : UserControl
	{
		public CreateDisplacementDoc()
		{
			InitializeComponent();
		}
	}
}
