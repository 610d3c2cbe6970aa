/*
 * Code-behind for a WPF user control; its constructor only builds the XAML-declared content.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Dialogs {
	/// <summary>
	/// DeleteDiscountType
	/// </summary>
	public partial class DeleteDiscountType : UserControl
	{
		public DeleteDiscountType()
		{
			InitializeComponent();
		}
	}
}
