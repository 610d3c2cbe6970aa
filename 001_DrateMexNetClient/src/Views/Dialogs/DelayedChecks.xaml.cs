/*
 * WPF user control code-behind; construction just builds the elements declared in its XAML.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Dialogs {
	/// <summary>
	/// DelayedChecks
	/// </summary>
	public partial class DelayedChecks : UserControl
	{
		public DelayedChecks()
		{
			InitializeComponent();
		}
	}
}
