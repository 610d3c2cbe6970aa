/*
 * Code-behind that only loads its XAML, which also sets the base type.
 */
namespace DrateMex.Net.Client.Views.HonestSign
{
	public partial class _702_Posting
	{
		public _702_Posting()
		{
			InitializeComponent();
		}
	}
}
