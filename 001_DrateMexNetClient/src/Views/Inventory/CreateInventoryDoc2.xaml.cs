/*
 * Code-behind for the second inventory document view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class CreateInventoryDoc2 : UserControl
	{
		public CreateInventoryDoc2()
		{
			InitializeComponent();
		}
	}
}
