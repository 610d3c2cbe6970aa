/*
 * Code-behind for the shipping document view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class CreateShippingDoc : UserControl
	{
		public CreateShippingDoc()
		{
			InitializeComponent();
		}
	}
}
