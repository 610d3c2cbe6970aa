/*
 * Code-behind for the write-off document view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class CreateWriteoffDoc : UserControl
	{
		public CreateWriteoffDoc()
		{
			InitializeComponent();
		}
	}
}
