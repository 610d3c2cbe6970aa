// Stand-in for Caliburn.Micro 1.x (not served by NuGet): only the members DrateMex.Net calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace Caliburn.Micro
{
	/// <summary>
	/// Starts the framework inside a WPF application: points IoC at the bootstrapper's container
	/// methods, hands on the application's start, exit and unhandled errors.
	/// </summary>
	public class BootstrapperBase
	{
		private readonly bool useApplication;

		protected BootstrapperBase(bool useApplication = true)
		{
			this.useApplication = useApplication;
		}

		// No field of a WPF framework type, so that the bootstrapper's database start loads where WPF does not run.
		private object application;

		protected Application Application { get => (Application)application; private set => application = value; }

		public void Initialize()
		{
			Execute.InitializeWithDispatcher();
			ViewLocator.Assemblies.AddRange(SelectAssemblies().Except(ViewLocator.Assemblies));
			if (useApplication && Application.Current != null) {
				Application = Application.Current;
				Application.Startup += (s, e) => OnStartup(s, e);
				Application.Exit += (s, e) => OnExit(s, e);
				Application.DispatcherUnhandledException += (s, e) => OnUnhandledException(s, e);
			}
			IoC.GetInstance = GetInstance;
			IoC.GetAllInstances = GetAllInstances;
			IoC.BuildUp = BuildUp;
			Configure();
		}

		protected virtual void Configure()
		{
		}

		protected virtual IEnumerable<Assembly> SelectAssemblies()
		{
			return new[] { GetType().Assembly };
		}

		protected virtual object GetInstance(Type service, string key)
		{
			return Activator.CreateInstance(service);
		}

		protected virtual IEnumerable<object> GetAllInstances(Type service)
		{
			return new[] { Activator.CreateInstance(service) };
		}

		protected virtual void BuildUp(object instance)
		{
		}

		protected virtual void OnStartup(object sender, StartupEventArgs e)
		{
		}

		protected virtual void OnExit(object sender, EventArgs e)
		{
		}

		protected virtual void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
		}

		/// <summary>
		/// Shows the root model of type T, taken from IoC, in a window.
		/// </summary>
		protected void DisplayRootViewFor<T>(IDictionary<string, object> settings = null)
		{
			IoC.Get<IWindowManager>().ShowWindow(IoC.GetInstance(typeof(T), null), null, settings);
		}
	}
}
