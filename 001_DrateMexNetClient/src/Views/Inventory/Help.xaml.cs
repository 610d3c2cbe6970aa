/*
 * Code-behind for the help view, which only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.ViewModels.Inventory;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class Help : UserControl
	{
		public Help()
		{
			InitializeComponent();
		}
	}
}
