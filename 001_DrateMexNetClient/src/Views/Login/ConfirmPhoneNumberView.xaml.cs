/*
 * Disables MainPanel while the bound screen reports a running async operation, and puts focus on
 * the Name box once the view has loaded.
 */
using System;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Login
{
	public partial class ConfirmPhoneNumberView : UserControl
	{
		public ConfirmPhoneNumberView()
		{
			InitializeComponent();
			DataContextChanged +=
				(sender, args) => {
					var screen = (ViewModels.SlimScreen)DataContext;
					screen.IsAsyncOperationInProgress.Subscribe(x => { MainPanel.IsEnabled = !x; });
				};

			Loaded += (sender, args) => {
				Name.Focus();
			};
		}
	}
}
