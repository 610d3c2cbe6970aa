/*
 * Code-behind that only initializes the control's XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Dialogs
{
	public partial class TextView : UserControl
	{
		public TextView()
		{
			InitializeComponent();
		}
	}
}
