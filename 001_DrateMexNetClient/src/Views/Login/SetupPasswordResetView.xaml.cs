/*
 * Code-behind for the password-reset entry view. It ties the main panel's enabled state to the
 * screen's in-progress flag, so input is blocked during a request, and focuses the Name box once
 * the view has loaded.
 */
using System;
using System.Windows.Controls;
using DrateMex.Net.Client.ViewModels;
using ReactiveUI;

namespace DrateMex.Net.Client.Views.Login
{
    /// <summary>
    /// Interaction logic for SetupPasswordResetView.xaml
    /// </summary>
    public partial class SetupPasswordResetView : UserControl
    {
        public SetupPasswordResetView()
        {
            InitializeComponent();
            DataContextChanged += (sender, args) =>
            {
                var model = (SlimScreen)DataContext;
                model.IsAsyncOperationInProgress.Subscribe(x => MainPanel.IsEnabled = !x);
            };
            Loaded += (sender, args) => Name.Focus();
        }
    }
}
