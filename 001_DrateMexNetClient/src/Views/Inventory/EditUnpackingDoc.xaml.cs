/*
 * Code-behind for the unpacking document editor; it only loads its markup.
 */
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class EditUnpackingDoc
	{
		public EditUnpackingDoc()
		{
			InitializeComponent();
		}
	}
}
