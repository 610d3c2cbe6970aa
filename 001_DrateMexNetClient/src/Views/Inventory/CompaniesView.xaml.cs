/*
 * Code-behind for the companies inventory view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class CompaniesView : UserControl
	{
		public CompaniesView()
		{
			InitializeComponent();
		}
	}
}
