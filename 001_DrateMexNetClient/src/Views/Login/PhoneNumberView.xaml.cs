/*
 * Disables MainPanel while the bound screen is busy, and focuses the Name box after loading.
 */
using System;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Login
{
	public partial class PhoneNumberView : UserControl
	{
		public PhoneNumberView()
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
