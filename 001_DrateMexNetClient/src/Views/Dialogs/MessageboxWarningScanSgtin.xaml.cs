/*
 * Only builds the XAML-defined layout; no other code-behind behavior.
 */
using System.Windows;
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Dialogs {
	public partial class MessageboxWarningScanSgtin {
		public MessageboxWarningScanSgtin()
		{
			InitializeComponent();
		}
	}
}
