/*
 * WPF user control built from XAML that moves keyboard focus to Number after it loads.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Dialogs {
	/// <summary>
	/// DiscountCardNumber
	/// </summary>
	public partial class DiscountCardNumber : UserControl
	{
		public DiscountCardNumber()
		{
			InitializeComponent();
			Loaded += (sender, args) => {
				Number.Focus();
			};
		}
	}
}
