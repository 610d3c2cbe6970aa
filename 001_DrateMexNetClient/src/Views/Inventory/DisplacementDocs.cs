/*
 * Code-behind for a document list. It styles the Items grid and focuses it on load. Insert and
 * Delete pressed anywhere in the control are sent to Create and Delete on the view model held in
 * DataContext.
 */
namespace DrateMex.Net.Client.Views.Inventory
{
    using System.ComponentModel.Composition;
    using System.Reactive.Disposables;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Controls;
    using DrateMex.Net.Client.Config.Caliburn;
    using DrateMex.Net.Client.Helpers;
    using DrateMex.Net.Client.ViewModels;
    using DrateMex.Net.Client.ViewModels.Inventory;
    using Caliburn.Micro;
    using DataGrid = System.Windows.Controls.DataGrid;

    /// <summary>
    /// Interaction logic for DisplacementDocs.xaml
    /// </summary>
    public partial class DisplacementDocs : UserControl
    {
        /// <summary>
        /// Returns null when DataContext is not a DisplacementDocs view model.
        /// </summary>
        public ViewModels.Inventory.DisplacementDocs Model
        {
            get { return DataContext as ViewModels.Inventory.DisplacementDocs; }
        }

        public DisplacementDocs()
        {
            InitializeComponent();
            ApplyStyles();

            Loaded += (sender, args) => {
                Items.Focus();
            };

            // Binds the grid's delete command to the Commands execute and can-execute handlers.
            Items.CommandBindings.Add(new CommandBinding(DataGrid.DeleteCommand, Commands.DoInvokeViewModel, Commands.CanInvokeViewModel));
            // A preview handler on the whole control sees each key before child controls do.
            // Marking Insert and Delete as handled keeps those presses from also reaching the
            // children.
            Keyboard.AddPreviewKeyDownHandler(this, (sender, args) => {
                if(args.Key == Key.Insert) {
                    Model.Create();
                    args.Handled = true;
                    return;
                }
                if (args.Key == Key.Delete)
                {
                    Model.Delete();
                    args.Handled = true;
                    return;
                }
            });
        }

        public void ApplyStyles()
        {
            StyleHelper.ApplyStyles(typeof(Models.Inventory.DisplacementDoc), Items,
                Application.Current.Resources, Legend);
        }
    }
}
