/*
 * Code-behind that only loads its XAML, which also sets the base type.
 */
namespace DrateMex.Net.Client.Views.HonestSign
{
	public partial class _701_Accept
	{
		public _701_Accept()
		{
			InitializeComponent();
		}
	}
}
