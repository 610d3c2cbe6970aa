/*
 * Code-behind that only loads the view's XAML.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Dialogs
{
	public partial class BonusCardHistory : UserControl
	{
		public BonusCardHistory()
		{
			InitializeComponent();
		}
	}
}
