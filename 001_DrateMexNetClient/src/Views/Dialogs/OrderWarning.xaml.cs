/*
 * Only builds the XAML-defined layout; no other code-behind behavior.
 */
using System.Windows;

namespace DrateMex.Net.Client.Views.Dialogs {
	public partial class OrderWarning {
		public OrderWarning()
		{
			InitializeComponent();
		}
	}
}
