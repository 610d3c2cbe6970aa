/*
 * Code-behind that only loads its XAML, which also sets the base type.
 */
namespace DrateMex.Net.Client.Views.Inventory.Kkt
{
	public partial class KktService
	{
		public KktService()
		{
			InitializeComponent();
		}
	}
}
