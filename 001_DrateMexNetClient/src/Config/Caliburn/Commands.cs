using System.Windows;
using System.Windows.Input;
using Caliburn.Micro;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Config.Caliburn
{
	// Handlers for routed commands (Delete on a grid...) that hand the command to the view model: its
	// method named as the command runs, and its Can guard of that name, bool or NotifyValue<bool>,
	// enables the command.
	public static class Commands
	{
		public static void DoInvokeViewModel(object sender, ExecutedRoutedEventArgs e)
		{
			var target = Target(sender);
			var name = (e.Command as RoutedCommand)?.Name;
			var method = name == null ? null : target?.GetType().GetMethod(name, new System.Type[0]);
			if (method == null || !CanInvoke(target, name))
				return;
			e.Handled = true;
			var context = new ActionExecutionContext {
				Source = sender as FrameworkElement,
				View = sender as DependencyObject,
				Target = target,
				Method = method,
				EventArgs = e
			};
			ViewModelHelper.ProcessReturnValue(method.Invoke(target, null), context);
		}

		public static void CanInvokeViewModel(object sender, CanExecuteRoutedEventArgs e)
		{
			var target = Target(sender);
			var name = (e.Command as RoutedCommand)?.Name;
			if (name == null || target?.GetType().GetMethod(name, new System.Type[0]) == null)
				return;
			e.CanExecute = CanInvoke(target, name);
			e.Handled = true;
		}

		private static object Target(object sender)
		{
			return (sender as FrameworkElement)?.DataContext ?? (sender as FrameworkContentElement)?.DataContext;
		}

		private static bool CanInvoke(object target, string name)
		{
			var value = target.GetType().GetProperty("Can" + name)?.GetValue(target, null);
			if (value is NotifyValue<bool> notifyValue)
				return notifyValue.Value;
			return !(value is bool b) || b;
		}
	}
}
