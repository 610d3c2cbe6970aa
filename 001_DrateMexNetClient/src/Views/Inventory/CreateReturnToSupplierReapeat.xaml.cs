/*
 * Code-behind for the repeated supplier-return view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class CreateReturnToSupplierReapeat : UserControl
	{
		public CreateReturnToSupplierReapeat()
		{
			InitializeComponent();
		}
	}
}
