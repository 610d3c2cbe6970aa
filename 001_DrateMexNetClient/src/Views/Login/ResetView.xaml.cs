/*
 * Code-behind for the reset view that disables the main panel while the screen's async operation
 * runs, and focuses the Name field on load.
 */
using System;
using System.Windows.Controls;
using DrateMex.Net.Client.ViewModels;
using ReactiveUI;

namespace DrateMex.Net.Client.Views.Login
{
    public partial class ResetView : UserControl
    {
        public ResetView()
        {
            InitializeComponent();
            DataContextChanged += (sender, args) =>
            {
                var model = (SlimScreen)DataContext;
                // The data context is cast directly to SlimScreen, so the panel is disabled while
                // a request is running and enabled again when it ends.
                model.IsAsyncOperationInProgress.Subscribe(x => MainPanel.IsEnabled = !x);
            };
            Loaded += (sender, args) => Name.Focus();
        }
    }
}
