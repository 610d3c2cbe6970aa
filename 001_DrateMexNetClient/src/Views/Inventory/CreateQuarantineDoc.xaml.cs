/*
 * Code-behind for the quarantine document view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class CreateQuarantineDoc : UserControl
	{
		public CreateQuarantineDoc()
		{
			InitializeComponent();
		}
	}
}
