/*
 * Code-behind for a grid of custom maximum producer cost entries, filtered by three search fields.
 * Each field pushes its text into the matching term on the view model when Enter is pressed. Each
 * delete button clears its field and term and hides it. The view also adds a select-all checkbox
 * column and opens or closes a tooltip from mouse and main-window events.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.ViewModels;
using Common.Tools;

namespace DrateMex.Net.Client.Views
{
    public partial class CustomMaxProduserCostView : UserControl
    {
        /// <summary>
        /// This is null when DataContext is not this view model type, so every handler below that
        /// uses Model would then throw.
        /// </summary>
        public CustomMaxProduserCostViewModel Model => DataContext as CustomMaxProduserCostViewModel;

        public CustomMaxProduserCostView()
        {
            InitializeComponent();

            // The checkbox column goes first. Its header callback copies the header's checked
            // state x to Selected on every CustomMaxProduserCost row currently in the grid.
            Items.Columns.Insert(0, DataGridHelper.CheckBoxColumn("", "Selected",
                x => Items.Items.OfType<CustomMaxProduserCost>().Each(y => y.Selected = x), false, null));

            // An empty box leaves the term unchanged. Selecting all after a search means the next
            // typing replaces the old term.
            this.SearchEANTerm.KeyDown += (sender, e) => {
                if (e.Key == Key.Enter) {
                    if (!string.IsNullOrEmpty(((TextBox)sender).Text)) {
                        Model.EANTerm.Value = ((TextBox)sender).Text;
                        ((TextBox)sender).SelectAll();
                    }
                }
            };
            this.SearchNameTerm.KeyDown += (sender, e) => {
                if (e.Key == Key.Enter) {
                    if (!string.IsNullOrEmpty(((TextBox)sender).Text)) {
                        Model.NameTerm.Value = ((TextBox)sender).Text;
                        ((TextBox)sender).SelectAll();
                    }
                }
            };
            this.SearchMNNTerm.KeyDown += (sender, e) => {
                if (e.Key == Key.Enter) {
                    if (!string.IsNullOrEmpty(((TextBox)sender).Text)) {
                        Model.MNNTerm.Value = ((TextBox)sender).Text;
                        ((TextBox)sender).SelectAll();
                    }
                }
            };
            // The term is cleared only when the box has text. The field is hidden in either case.
            DeleteEANTerm.Click += (sender, e) => {
                if (!string.IsNullOrEmpty(SearchEANTerm.Text)) {
                    SearchEANTerm.Text = string.Empty;
                    Model.EANTerm.Value = string.Empty;
                }
                Model.EANTermVisible.Value = false;
            };
            DeleteNameTerm.Click += (sender, e) => {
                if (!string.IsNullOrEmpty(SearchNameTerm.Text)) {
                    SearchNameTerm.Text = string.Empty;
                    Model.NameTerm.Value = string.Empty;
                }
                Model.NameTermVisible.Value = false;
            };
            DeleteMNNTerm.Click += (sender, e) => {
                if (!string.IsNullOrEmpty(SearchMNNTerm.Text)) {
                    SearchMNNTerm.Text = string.Empty;
                    Model.MNNTerm.Value = string.Empty;
                }
                Model.MNNTermVisible.Value = false;
            };

            // If hooking the main window throws InvalidOperationException, the view still loads.
            // The tooltip is then closed only by mouse leave.
            try {
                // Closing on Deactivated stops the tooltip from staying open after the application
                // loses focus.
                App.Current.MainWindow.Deactivated += (sender, e) => {
                    tooltip.IsOpen = false;
                };
            }
            catch (InvalidOperationException) {
            }
        }

        private void bttnTarget_MouseLeave(object sender, MouseEventArgs e)
        {
            tooltip.IsOpen = false;
        }

        private void bttnTarget_MouseEnter(object sender, MouseEventArgs e)
        {
            tooltip.IsOpen = true;
        }
        private void OpenSettings(object sender, RoutedEventArgs e)
        {
            Model.OpenSettings();
        }
    }
}
