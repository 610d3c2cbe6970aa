/*
 * WPF user control whose Mnns drop-down opens on focus, speeding selection by keyboard.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Dialogs {
	/// <summary>
	/// CreateCatalog
	/// </summary>
	public partial class CreateCatalog : UserControl
	{
		public CreateCatalog()
		{
			InitializeComponent();
			Mnns.GotFocus += (sender, args) => {
				Mnns.IsDropDownOpen = true;
			};
			Mnns.DropDownClosed += (sender, args) => {
				// Focus jumps to OK only when the list closes with a selection while focused.
				if (Mnns.IsKeyboardFocusWithin && Mnns.SelectedItem != null)
					OK.Focus();
			};
		}
	}
}
