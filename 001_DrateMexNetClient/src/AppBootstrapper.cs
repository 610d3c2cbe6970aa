using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Windows;
using System.Windows.Threading;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Config.Caliburn.Conventions;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.ViewModels;
using Caliburn.Micro;
using Dapper;
using log4net;
using NHibernate;
using NHibernate.Linq;
using ReactiveUI;
using WindowManager = DrateMex.Net.Client.Config.Caliburn.WindowManager;

namespace DrateMex.Net.Client
{
	/// <summary>
	/// The start of the program: the database (InitDatabase, which needs no WPF), then Caliburn and the shell in
	/// the WPF application.
	/// </summary>
	public class AppBootstrapper
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(AppBootstrapper));
		// The Caliburn part is held as an object: the type that the migrations reach for NHibernate loads where WPF
		// does not run.
		private readonly object caliburn;

		// The migrations and the sync read the configuration through this property.
		public static Config.NHibernate.NHibernate NHibernate { get; set; }

		// import: the program was restarted by the updater, the data are imported again after sign-in.
		public AppBootstrapper(Config.Config config, IMessageBus bus = null, bool import = false)
		{
			caliburn = new CaliburnBootstrapper(config, bus, import);
		}

		/// <summary>
		/// Opens the database (on MySQL it is created where the server lacks it) and brings it to the current mapping,
		/// makes sure the settings rows exist and sets Env.Current with the settings and the program copy loaded.
		/// Without a dispatcher the UI scheduler is the current thread.
		/// </summary>
		public static Env InitDatabase(Config.Config config, IMessageBus bus = null, IScheduler uiScheduler = null)
		{
			if (!config.IsSqlite)
				using (var connection = new Devart.Data.MySql.MySqlConnection(config.ServerConnectionString))
					connection.Execute($"create database if not exists `{config.DbName}` character set utf8mb4");
			NHibernate = new Config.NHibernate.NHibernate();
			NHibernate.Init(config.ConnectionString, config.IsSqlite);
			NHibernate.Migrate();

			var env = new Env(new DbScheduler(NHibernate.Factory), config, uiScheduler);
			if (bus != null)
				env.Bus = bus;
			using (var session = NHibernate.Factory.OpenSession())
			using (var transaction = session.BeginTransaction()) {
				var settings = session.Query<Settings>().FirstOrDefault();
				if (settings == null) {
					settings = new Settings();
					session.Save(settings);
				}
				NHibernateUtil.Initialize(settings.Markups);
				NHibernateUtil.Initialize(settings.Waybills);
				NHibernateUtil.Initialize(settings.StaticAddress);
				var localSettings = session.Query<LocalSettings>().FirstOrDefault();
				if (localSettings == null) {
					localSettings = new LocalSettings();
					session.Save(localSettings);
				}
				env.Settings.Value = settings;
				env.LocalSettings.Value = localSettings;
				env.App.Value = session.Query<Models.App>().FirstOrDefault();
				transaction.Commit();
			}
			Env.Current = env;
			return env;
		}

		// Caliburn's start in the WPF application: the window manager, the conventions, then the shell.
		private class CaliburnBootstrapper : BootstrapperBase
		{
			private readonly Config.Config config;
			private readonly IMessageBus bus;
			private readonly bool import;
			private WindowManager windowManager;

			public CaliburnBootstrapper(Config.Config config, IMessageBus bus, bool import)
			{
				this.config = config;
				this.bus = bus;
				this.import = import;
				Initialize();
			}

			protected override void Configure()
			{
				windowManager = new WindowManager();
				ViewModelHelper.Setup();
				NotifyValueConvention.Register();
				ElementConventions.Register();
				// A time picker named after a property binds its time value.
				ConventionManager.AddElementConvention<Xceed.Wpf.Toolkit.TimePicker>(Xceed.Wpf.Toolkit.TimePicker.ValueProperty, "ValueChanged");
			}

			protected override object GetInstance(Type service, string key)
			{
				if (service == typeof(IWindowManager) || service == typeof(WindowManager))
					return windowManager;
				if (service == typeof(ShellViewModel))
					return Env.Current.Shell ?? new ShellViewModel(Env.Current) { SyncOnStart = import };
				return base.GetInstance(service, key);
			}

			protected override IEnumerable<object> GetAllInstances(Type service)
			{
				return new[] { GetInstance(service, null) };
			}

			protected override void OnStartup(object sender, StartupEventArgs e)
			{
				try {
					InitDatabase(config, bus, new DispatcherScheduler(Dispatcher.CurrentDispatcher));
				}
				catch (Exception ex) {
					log.Error("Не удалось открыть базу данных", ex);
					windowManager.Error("Не удалось открыть базу данных: " + ex.Message);
					Application.Shutdown(1);
					return;
				}
				// A downloaded update is installed before the work starts: the updater restarts the program.
				if (BinHelper.StartBackground(windowManager, config)) {
					Application.Shutdown();
					return;
				}
				DisplayRootViewFor<ShellViewModel>();
			}

			protected override void OnExit(object sender, EventArgs e)
			{
				Env.Current?.Shell?.CancelDisposable.Dispose();
			}

			protected override void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
			{
				log.Error("Необработанная ошибка", e.Exception);
				if (ErrorHelper.IsCancellation(e.Exception)) {
					e.Handled = true;
					return;
				}
				windowManager.TryError(e.Exception, "Не удалось выполнить операцию");
				e.Handled = true;
			}
		}
	}
}
