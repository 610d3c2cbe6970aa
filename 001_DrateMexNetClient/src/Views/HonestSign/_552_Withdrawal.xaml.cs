/*
 * Code-behind whose constructor just loads the view's XAML through InitializeComponent.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.HonestSign
{
	public partial class _552_Withdrawal
	{
		public _552_Withdrawal()
		{
			InitializeComponent();
		}
	}
}
