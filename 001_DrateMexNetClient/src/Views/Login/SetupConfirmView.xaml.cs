/*
 * Code-behind for the confirmation-code view. It switches the main panel off while the screen
 * reports an async operation in progress and puts the cursor in the Code box once loaded.
 */
using System;
using System.Windows.Controls;
using DrateMex.Net.Client.ViewModels;
using ReactiveUI;

namespace DrateMex.Net.Client.Views.Login
{
    /// <summary>
    /// Interaction logic for SetupConfirmView.xaml
    /// </summary>
    public partial class SetupConfirmView : UserControl
    {
        public SetupConfirmView()
        {
            InitializeComponent();
            DataContextChanged += (sender, args) =>
            {
                var model = (SlimScreen)DataContext;
                model.IsAsyncOperationInProgress.Subscribe(x => MainPanel.IsEnabled = !x);
            };
            // The Code box gets focus on load, so the user can type the received code at once
            // without clicking.
            Loaded += (sender, args) => Code.Focus();
        }
    }
}
