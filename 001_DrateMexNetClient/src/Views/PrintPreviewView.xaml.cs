/*
 * Code-behind that only loads its XAML, which also sets the base type.
 */
namespace DrateMex.Net.Client.Views
{
	public partial class PrintPreviewView
	{
		public PrintPreviewView()
		{
			InitializeComponent();
		}
	}
}
