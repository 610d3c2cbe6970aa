/*
 * Code-behind for a user control that only loads its XAML layout and adds no behaviour.
 */
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class CheckSgtinSearchView : UserControl 
	{
		public CheckSgtinSearchView() 
		{
			InitializeComponent();
		}
	}
}
