using System;
using System.Windows;
using System.Windows.Threading;

namespace DrateMex.Net.Client.Controls
{
	/// <summary>
	/// FocusFirst: the element takes the keyboard focus when it is loaded.
	/// </summary>
	public static class Loaded2
	{
		public static readonly DependencyProperty FocusFirstProperty =
			DependencyProperty.RegisterAttached("FocusFirst", typeof(bool), typeof(Loaded2), new PropertyMetadata(false, FocusFirstChanged));

		private static readonly DependencyProperty WasFocusedProperty =
			DependencyProperty.RegisterAttached("WasFocused", typeof(bool), typeof(Loaded2));

		public static bool GetFocusFirst(DependencyObject d) => (bool)d.GetValue(FocusFirstProperty);

		public static void SetFocusFirst(DependencyObject d, bool value) => d.SetValue(FocusFirstProperty, value);

		private static void FocusFirstChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (!(d is FrameworkElement element))
				return;
			element.Loaded -= OnLoaded;
			if ((bool)e.NewValue)
				element.Loaded += OnLoaded;
		}

		private static void OnLoaded(object sender, RoutedEventArgs e)
		{
			var element = (FrameworkElement)sender;
			if ((bool)element.GetValue(WasFocusedProperty) && !FocusManager2.GetAllowRefocus(element))
				return;
			element.SetValue(WasFocusedProperty, true);
			// After the rest of the window has loaded, so that nothing takes the focus back.
			element.Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)(() => element.Focus()));
		}
	}
}
