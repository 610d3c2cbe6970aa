/*
 * Code-behind for the inventory document view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class CreateInventoryDoc : UserControl
	{
		public CreateInventoryDoc()
		{
			InitializeComponent();
		}
	}
}
