using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.PlatformServices;
using System.Runtime.CompilerServices;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Mono.Options;
using ReactiveUI;

namespace DrateMex.Net.Client
{
	public static class Program
	{
		public static ILog Log = LogManager.GetLogger(typeof(Program));

		[STAThread]
		public static int Main(string[] args)
		{
			Config.Config config;
			List<string> commands;
			try {
				config = ParseArgs(args, out commands);
			}
			catch (OptionException e) {
				Console.Error.WriteLine(e.Message);
				return 1;
			}
			ConfigureLogging(config);
			// Errors that Rx rethrows are logged first.
			PlatformEnlightenmentProvider.Current = new RxProvider();
			var bus = new MessageBus();
			// An exception in the log carries the MySQL error code; a damaged database asks for repair on the bus.
			((Hierarchy)LogManager.GetRepository(typeof(Program).Assembly)).RendererMap
				.Put(typeof(Exception), new ExceptionRenderer(bus));
			try {
				Log.Info($"Запуск {typeof(Program).Assembly.GetName().Version}");
				return RunApp(config, bus, commands.Contains("import"));
			}
			catch (Exception e) {
				Log.Error("Ошибка при запуске программы", e);
				return 1;
			}
		}

		// The WPF application in a method of its own: where WPF is missing (Mono) the start fails here, logged, and
		// not before Main runs.
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static int RunApp(Config.Config config, MessageBus bus, bool import)
		{
			return new App(config, bus, import).Run();
		}

		/// <summary>
		/// The arguments of the launcher and the updater: --bin "path of the launcher", --sqlite for a local SQLite
		/// database, --emulate-devices for the program's own register and terminal emulators, and commands such as
		/// "import" (the updater restarts the program with it).
		/// </summary>
		public static Config.Config ParseArgs(string[] args, out List<string> commands)
		{
			var config = new Config.Config();
			var options = new OptionSet {
				{ "bin=", "путь к программе запуска", v => config.Bin = v },
				{ "sqlite", "локальная база данных SQLite", v => config.IsSqlite = v != null },
				{ "emulate-devices", "эмуляторы ККМ и банковского терминала", v => config.EmulateDevices = v != null },
			};
			commands = options.Parse(args);
			return config;
		}

		/// <summary>
		/// Writes the log to DrateMex.Net.log in the program folder; the logger of the program's namespace gets
		/// the level Info, which ViewModels.Trace lowers to Warn when it is stricter.
		/// </summary>
		public static void ConfigureLogging(Config.Config config)
		{
			var hierarchy = (Hierarchy)LogManager.GetRepository(typeof(Program).Assembly);
			var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
			layout.ActivateOptions();
			var file = new RollingFileAppender {
				File = Path.Combine(config.RootDir, "DrateMex.Net.log"),
				AppendToFile = true,
				RollingStyle = RollingFileAppender.RollingMode.Size,
				MaxSizeRollBackups = 5,
				MaximumFileSize = "10MB",
				StaticLogFileName = true,
				Encoding = System.Text.Encoding.UTF8,
				Layout = layout,
			};
			file.ActivateOptions();
			hierarchy.Root.AddAppender(file);
			hierarchy.Root.Level = Level.Info;
			((Logger)hierarchy.GetLogger("DrateMex.Net.Client")).Level = Level.Info;
			hierarchy.Configured = true;
		}
	}
}
