/*
 * Code-behind that only loads the view's XAML.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Parts
{
	public partial class QuickSearchView : UserControl
	{
		public QuickSearchView()
		{
			InitializeComponent();
		}
	}
}
