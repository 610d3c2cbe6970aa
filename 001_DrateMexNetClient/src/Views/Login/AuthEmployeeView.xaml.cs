/*
 * Code-behind for the employee sign-in view; its hyperlink handler opens the clicked address in
 * the system's default handler, but only while the view is bound to an AuthEmployee.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace DrateMex.Net.Client.Views.Login
{
	public partial class AuthEmployeeView : UserControl
	{
		public AuthEmployeeView()
		{
			InitializeComponent();
		}

		public void GotoUri(
			object sender,
			RequestNavigateEventArgs e)
		{
			if (!(DataContext is AuthEmployee auth))
				return;

			OpenLink(e.Uri.AbsoluteUri);
			// Marking the event handled stops the hyperlink's own navigation.
			e.Handled = true;
		}

		public virtual void OpenLink(string url)
		{
			var psi = new ProcessStartInfo(url) {
				UseShellExecute = true
			};
			Process.Start(psi);
		}
	}
}
