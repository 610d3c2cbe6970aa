// Stand-in for Caliburn.Micro 1.x (not served by NuGet): only the members DrateMex.Net calls.
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;

[assembly: XmlnsDefinition("http://www.caliburnproject.org", "Caliburn.Micro")]

namespace Caliburn.Micro
{
	/// <summary>
	/// INotifyPropertyChanged raised on the UI thread; IsNotifying switches it off.
	/// </summary>
	public class PropertyChangedBase : INotifyPropertyChanged
	{
		public PropertyChangedBase()
		{
			IsNotifying = true;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public bool IsNotifying { get; set; }

		/// <summary>
		/// Raises PropertyChanged with an empty name, so bindings reread every property.
		/// </summary>
		public void Refresh()
		{
			NotifyOfPropertyChange(string.Empty);
		}

		public virtual void NotifyOfPropertyChange(string propertyName)
		{
			if (IsNotifying)
				Execute.OnUIThread(() => OnPropertyChanged(new PropertyChangedEventArgs(propertyName)));
		}

		protected void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			PropertyChanged?.Invoke(this, e);
		}
	}

	/// <summary>
	/// Runs actions on the thread of the UI dispatcher.
	/// </summary>
	public static class Execute
	{
		private static Dispatcher dispatcher;

		public static void InitializeWithDispatcher()
		{
			dispatcher = Dispatcher.CurrentDispatcher;
		}

		// Where WPF's application layer is not there (the tests under Mono) there is no UI thread: actions run on the
		// caller's thread. The WPF calls stay in methods of their own, so that only calling them needs WPF.
		private static Dispatcher Dispatcher
		{
			get {
				try {
					return dispatcher ?? ApplicationDispatcher();
				}
				catch (System.IO.FileNotFoundException) {
					return null;
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Dispatcher ApplicationDispatcher() => Application.Current?.Dispatcher;

		public static void OnUIThread(this Action action)
		{
			var current = Dispatcher;
			if (current == null || current.CheckAccess())
				action();
			else
				Invoke(current, action);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void Invoke(Dispatcher current, Action action) => current.Invoke(action);
	}

	/// <summary>
	/// Service locator filled in by the bootstrapper.
	/// </summary>
	public static class IoC
	{
		public static Func<Type, string, object> GetInstance = (type, key) => throw NotInitialized();
		public static Func<Type, IEnumerable<object>> GetAllInstances = type => throw NotInitialized();
		public static Action<object> BuildUp = instance => throw NotInitialized();

		public static T Get<T>(string key = null)
		{
			return (T)GetInstance(typeof(T), key);
		}

		private static Exception NotInitialized()
		{
			return new InvalidOperationException("IoC is not initialized: the bootstrapper sets it up.");
		}
	}
}
