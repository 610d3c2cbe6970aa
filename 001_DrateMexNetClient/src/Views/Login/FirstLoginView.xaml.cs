/*
 * Code-behind for the first sign-in view. It disables MainPanel while the bound screen is busy and
 * focuses the name box on load. While that box is empty it shows gray hint text, and it opens
 * hyperlinks externally when bound to FirstLogin.
 */
using System;
using System.Diagnostics;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels;
using DrateMex.Net.Client.ViewModels.Dialogs;

namespace DrateMex.Net.Client.Views.Login
{
	public partial class FirstLoginView : UserControl
	{
		public FirstLoginView()
		{
			InitializeComponent();
			// Gray marks the hint; the focus handlers test for this exact brush to tell the hint
			// apart from user input.
			Name.Foreground = Brushes.Gray;
			DataContextChanged += (sender, args) => {
				var model = (SlimScreen)DataContext;
				model.IsAsyncOperationInProgress.Subscribe(x => { MainPanel.IsEnabled = !x; });
			};
			Loaded += (sender, args) => {
				Name.Focus();
			};
			Name.GotKeyboardFocus += Name_GotKeyboardFocus;
			Name.LostKeyboardFocus += Name_LostKeyboardFocus;
		}

		private void Name_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			var textBox = sender as TextBox;
			// Only hint text is cleared on focus; anything the user typed stays.
			if (textBox != null && textBox.Foreground == Brushes.Gray) {
				textBox.Text = "";
				textBox.Foreground = Brushes.Black;
			}
		}

		private void Name_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			var textBox = sender as TextBox;
			// A box that is blank after trimming gets the hint back, which FirstLogin accepts as
			// valid and ignores on OK.
			if (textBox != null && (textBox.Text.Trim().Equals(""))) {
				textBox.Foreground = Brushes.Gray;
				textBox.Text = "+79001234567";
			}
		}

		public void GotoUri(
			object sender,
			RequestNavigateEventArgs e)
		{
			if (!(DataContext is FirstLogin auth))
				return;

			OpenLink(e.Uri.AbsoluteUri);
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
