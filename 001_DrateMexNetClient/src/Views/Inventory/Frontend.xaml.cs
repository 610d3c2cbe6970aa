/*
 * Code-behind for the inventory front-end view. It sizes and styles the Lines grid, keeps keyboard
 * focus on that grid, and maps keyboard shortcuts to commands on the Frontend view model held in
 * DataContext. Each time the DataContext changes, the view subscribes to the model's observable
 * state: the current check, message boxes, AsnaInfo, CheckWasClosed and IsBlocked. Those
 * subscriptions add or remove the return column, shift the reservation panel and move focus.
 * ReturnCheck and Close run as Caliburn coroutines with this view as context, and most other
 * commands pass their results to Util.LogResult.
 */
using System;
using System.Reactive.Linq;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Controls.Behaviors;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory;
using Caliburn.Micro;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DrateMex.Net.Client.Views.Inventory
{
    /// <summary>
    /// Interaction logic for Frontend.xaml
    /// </summary>
    public partial class Frontend : UserControl
    {
        public Frontend()
        {
            InitializeComponent();
            // Once the control is loaded, focus goes to the grid, and the two date columns are
            // sized to fit sample text shaped like 00.00.0000.
            Loaded += (sender, args) => {
                DataGridHelper.Focus(Lines);
                Lines.CalculateColumnWidth("00.00.0000", "Дата изготовления");
                Lines.CalculateColumnWidth("00.00.0000", "Дата документа");
            };

            // Enter in the search box runs the model's search, then moves focus back to the grid.
            SearchText.KeyDown += (sender, args) => {
                if (args.Key == Key.Enter) {
                    Util.LogResult(Model.Search());
                    DataGridHelper.Focus(Lines);
                }
            };

            // When focus leaves this control for a Button, it is pulled back to the grid; focus
            // moving to any other element is left alone.
            LostKeyboardFocus += (sender, args) => {
                if (args?.NewFocus is Button)
                    DataGridHelper.Focus(Lines);
            };

            // These subscriptions are made on every DataContext change. A DataContext that is null
            // or not a Frontend view model makes Model null, and all of them are skipped.
            DataContextChanged += (sender, args) => {
                if (Model == null)
                    return;
                // The AvialibleReturn column appears only for a CheckReturn check. It is inserted
                // at column index 9 unless already present, and removed otherwise. IndexOf returns
                // -1 when the column is absent, so the removal is then skipped.
                Model.Check.Subscribe(c => {
                    if (c != null && c.CheckType == CheckType.CheckReturn) {
                        if (!Lines.Columns.Contains(AvialibleReturn))
                            Lines.Columns.Insert(9, AvialibleReturn);
                    }
                    else {
                        var i = Lines.Columns.IndexOf(AvialibleReturn);
                        if (i >= 0)
                            Lines.Columns.RemoveAt(i);
                    }
                });

                // Adding the subscription to OnCloseDisposable ties its lifetime to the model.
                // After any message box closes, focus returns to the grid.
                Model.OnCloseDisposable.Add(Model.Manager.MessageBoxClosed.Subscribe(x => {
                    DataGridHelper.Focus(Lines);
                }));

                // When AsnaInfo is null, the reservation panel has no margin; otherwise a top
                // margin of -40 pulls it up by 40 units.
                Model.AsnaInfo.Changed().Subscribe(c => {
                    ReservationPanel.Margin = Model.AsnaInfo == null
                        ? new Thickness(0, 0, 0, 0)
                        : new Thickness(0, -40, 0, 0);
                });

                // Focus returns to the grid only when CheckWasClosed holds a value and that value
                // is true.
                Model.CheckWasClosed.Subscribe(c => {
                    if (Model.CheckWasClosed.HasValue && Model.CheckWasClosed.Value)
                    {
                        DataGridHelper.Focus(Lines);
                    }
                });

                // While IsBlocked is true, focus is parked on HidenGridForBlocked; it goes back to
                // Lines when IsBlocked turns false.
                Model.IsBlocked.Subscribe(c => {
                    if (Model.IsBlocked.Value)
                        DataGridHelper.Focus(HidenGridForBlocked);
                    else
                        DataGridHelper.Focus(Lines);
                });
            };

            // Shortcuts are ignored while an asynchronous model operation is running.
            KeyDown += (sender, args) => {
                if (Model.IsAsyncOperationInProgress)
                    return;

                KeyProcess(sender, args);
            };

            // The Editable behavior, column widths and CheckLine row styles with their Legend are
            // all applied once, at construction.
            new Editable().Attach(Lines);
            Lines.CalculateColumnWidths();
            StyleHelper.ApplyStyles(typeof(CheckLine), Lines, Application.Current.Resources, Legend);
        }

        /// <summary>
        /// Null whenever DataContext is not the Inventory Frontend view model.
        /// </summary>
        public DrateMex.Net.Client.ViewModels.Inventory.Frontend Model => DataContext as DrateMex.Net.Client.ViewModels.Inventory.Frontend;


        /// <summary>
        /// Each shortcut is tested by a separate if rather than else-if. Ctrl shortcuts compare
        /// modifiers for exact equality, so Ctrl+Shift+D does not match Ctrl+D. F1, F3 and F4
        /// through F9 ignore modifiers.
        /// </summary>
        private void KeyProcess(object sender, KeyEventArgs args)
        {
            if (args.Key == Key.D && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Model.ShowDescription();
                args.Handled = true;
            }

            if (args.Key == Key.U && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Util.LogResult(Model.Unpack());
                args.Handled = true;
            }

            if (args.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Util.LogResult(Model.ExpStocks());
                args.Handled = true;
            }

            if (args.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Util.LogResult(Model.FindByRetailCost());
                args.Handled = true;
            }

            if (args.Key == Key.H && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Util.LogResult(Model.SaleGiftCard());
                args.Handled = true;
            }

            if (args.Key == Key.F1)
            {
                Util.LogResult(Model.Help());
                args.Handled = true;
            }

            if (args.Key == Key.F2 && Keyboard.Modifiers == ModifierKeys.None)
            {
                Util.LogResult(Model.Discount());
                args.Handled = true;
            }

            if (args.Key == Key.F2 && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Util.LogResult(Model.ClearDiscount());
                args.Handled = true;
            }

            if (args.Key == Key.F3)
            {
                Clear();
                args.Handled = true;
            }

            // F4 works only when the model grants check-return permission.
            if (Model.HasCheckReturnPermission.Value && args.Key == Key.F4)
            {
                Execute(new[] { Model.ReturnCheck().AsResult() });
                args.Handled = true;
            }

            // Ctrl+G works only when the FreeSale setting is on.
            if (args.Key == Key.G && Keyboard.Modifiers == ModifierKeys.Control && Model.Settings.Value.FreeSale)
            {
                Util.LogResult(Model.FreeSale());
                args.Handled = true;
            }

            // F6 runs the stock check for the current check and also inverts the
            // CloseWithoutConfirm checkbox.
            if (args.Key == Key.F6)
            {
                Util.LogResult(Model.CheckAndCorrectSgtinsStock(Model.Check.Value));
                CloseWithoutConfirm.IsChecked = !CloseWithoutConfirm.IsChecked;
                args.Handled = true;
            }

            if (args.Key == Key.F7)
            {
                // Setting IsBlocked first moves focus to HidenGridForBlocked through its
                // subscription; the close then runs as a coroutine.
                Model.IsBlocked.Value = true;
                Execute(new[] { Model.Close().AsResult() });
                args.Handled = true;
            }

            if (args.Key == Key.Q && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Util.LogResult(Model.ProductInquiry());
                args.Handled = true;
            }

            if (args.Key == Key.F5)
            {
                Util.LogResult(Model.ReleaseOfConcessional());
                args.Handled = true;
            }

            if (args.Key == Key.F8)
            {
                Util.LogResult(Model.DelayCheck());
                args.Handled = true;
            }

            if (args.Key == Key.F9)
            {
                Util.LogResult(Model.DelayedChecks());
                args.Handled = true;
            }

            if (args.Key == Key.R && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Util.LogResult(Model.RecipeData());
                args.Handled = true;
            }

            if (args.Key == Key.E && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Util.LogResult(Model.GlobalSearch());
                args.Handled = true;
            }
        }

        /// <summary>
        /// Steps through the results with Caliburn.Micro's Coroutine, passing this view as the
        /// execution context's View.
        /// </summary>
        private void Execute(System.Collections.Generic.IEnumerable<IResult> enumerable)
        {
            Coroutine.BeginExecute(enumerable.GetEnumerator(), new ActionExecutionContext {View = this});
        }

        /// <summary>
        /// Shared by F3 and MenuItem_Clear: it clears the model and refocuses the grid.
        /// </summary>
        private void Clear()
        {
            Model.Clear();
            DataGridHelper.Focus(Lines);
        }

        private void MenuItem_Clear(object sender, RoutedEventArgs e)
        {
            Clear();
        }
    }
}
