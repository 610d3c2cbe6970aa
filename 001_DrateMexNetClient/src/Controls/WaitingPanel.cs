/*
 * Shows a busy overlay with a message, an optional progress text and an optional cancel action.
 * The overlay takes keyboard focus while visible and gives focus back when hidden. All loaded
 * panels share one static cancel delegate, so one call to CancelCommand runs the OnClick action of
 * every panel on screen. Key events that reach the panel are marked handled, so they go no
 * further.
 */
using System;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Caliburn.Micro;
using Common.Tools;
using Common.Tools.Helpers;

namespace DrateMex.Net.Client.Controls
{
    public class WaitingPanel : Control
    {
        public static DependencyProperty MessageProperty = DependencyProperty.Register("Message", typeof(string), typeof(WaitingPanel));
        public static DependencyProperty ProgressProperty = DependencyProperty.Register("Progress", typeof(string), typeof(WaitingPanel));
        public static DependencyProperty IsCancelableProperty = DependencyProperty.Register("IsCancelable", typeof(bool), typeof(WaitingPanel));

        public static readonly DependencyProperty CancelCommandProperty =
            DependencyProperty.Register("CancelCommand", typeof(RoutedCommand), typeof(WaitingPanel));

        /// <summary>
        /// This is static and shared. Each loaded panel adds a handler here and removes it when
        /// unloaded, so invoking it calls OnClick of every panel currently loaded.
        /// </summary>
        private static RoutedEventHandler cancelCommand;

        /// <summary>
        /// Kept in a field so that Loaded and Unloaded add and remove the same delegate instance.
        /// </summary>
        private readonly RoutedEventHandler cancelHandler;

        public static RoutedEventHandler CancelCommand => cancelCommand;

        public Action OnClick { get; set; }

        public WaitingPanel()
        {
            // SetCurrentValue gives the default message without replacing a binding or style
            // setter on Message.
            SetCurrentValue(MessageProperty, "Выполнение операции...");
            cancelHandler = (_, __) => OnClick?.Invoke();
            Loaded += (_, __) => {
                // Removing before adding means a panel that is loaded more than once appears in
                // the shared delegate only once.
                cancelCommand -= cancelHandler;
                cancelCommand += cancelHandler;
            };
            Unloaded += (_, __) => cancelCommand -= cancelHandler;
        }

        protected UIElement PreviousFocusedElement { get; set; }

        public string Message
        {
            get { return (string)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        public string Progress
        {
            get { return (string)GetValue(ProgressProperty); }
            set { SetValue(ProgressProperty, value); }
        }

        public bool IsCancelable
        {
            get { return (bool)GetValue(IsCancelableProperty); }
            set { SetValue(IsCancelableProperty, value); }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Marks every key press that reaches the panel as handled, so its parents never get it
            // while the overlay is shown.
            e.Handled = true;
            base.OnKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            e.Handled = true;
            base.OnKeyUp(e);
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property.Name == VisibilityProperty.Name) {
                if (Visibility == Visibility.Visible) {
                    // Stores the element that had focus before the panel appeared, so it can get
                    // focus back when the panel is hidden.
                    PreviousFocusedElement = Keyboard.FocusedElement as UIElement;
                    // Focus moves at ApplicationIdle priority, after pending layout and input have
                    // been processed.
                    Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action) (() => Focus()));
                }
                else if (PreviousFocusedElement != null) {
                    Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action) (() => {
                        // PreviousFocusedElement is not cleared afterwards, so a later hide with
                        // no new show focuses the same element again.
                        PreviousFocusedElement?.Focus();
                    }));
                }
            }
        }
    }
}
