using System;
using System.Windows;

namespace DrateMex.Net.Client.Config.Caliburn.PlatformProvider
{
	// Where the window manager runs what touches windows: the application's dispatcher thread.
	public static class UiThread
	{
		// Runs the function on the dispatcher thread and waits for its answer; runs it in place when
		// there is no application (tests) or the caller is on that thread already.
		public static T Run<T>(Func<T> func)
		{
			var dispatcher = Application.Current?.Dispatcher;
			if (dispatcher == null || dispatcher.CheckAccess())
				return func();
			return dispatcher.Invoke(func);
		}
	}
}
