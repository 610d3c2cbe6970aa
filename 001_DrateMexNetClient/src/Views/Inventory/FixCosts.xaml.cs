/*
 * Code-behind for the cost-fixing view; it only loads its markup.
 */
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.ViewModels;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class FixCosts
	{
		public FixCosts()
		{
			InitializeComponent();
		}
	}
}
