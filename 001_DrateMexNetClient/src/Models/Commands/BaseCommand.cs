using System;
using System.Threading;
using System.Threading.Tasks;
using Common.Tools;
using log4net;
using NHibernate;
using Configuration = NHibernate.Cfg.Configuration;

namespace DrateMex.Net.Client.Models.Commands
{
	/// <summary>
	/// A unit of work of the program run outside the screens: the database session, the cancellation, the signed-in
	/// user, the settings and the temporary files it shares with the commands it starts (Configure).
	/// </summary>
	public abstract class BaseCommand : IDisposable
	{
		private FileCleaner cleaner;
		// The session and the temporary files are closed only by the command that made them.
		private bool ownSession;
		private bool ownCleaner;

		protected BaseCommand()
		{
			Log = LogManager.GetLogger(GetType());
		}

		public Config.Config Config { get; set; }
		public ISession Session { get; set; }
		public CancellationToken Token { get; set; }
		public ILog Log { get; set; }
		public Login Login { get; set; }
		public Settings Settings { get; set; }
		public LocalSettings LocalSettings { get; set; }
		public Configuration Configuration { get; set; } = AppBootstrapper.NHibernate?.Configuration;

		// Temporary files go to Config.TmpDir once the command knows its Config.
		public FileCleaner Cleaner
		{
			get {
				if (cleaner == null) {
					cleaner = new FileCleaner(Config?.TmpDir);
					ownCleaner = true;
				}
				return cleaner;
			}
			set => cleaner = value;
		}

		public virtual void InitSession()
		{
			if (Session != null)
				return;
			Session = AppBootstrapper.NHibernate.Factory.OpenSession();
			ownSession = true;
		}

		// The command as a task that is not started yet (TaskResult starts it); the command is disposed when it ends.
		public Task ToTask(Config.Config config, CancellationToken token = default(CancellationToken))
		{
			Config = config;
			Token = token;
			return new Task(() => {
				using (this)
					Run();
			}, token);
		}

		// What ToTask runs.
		protected abstract void Run();

		// Hands the shared state to a command started by this one.
		public T Configure<T>(T cmd) where T : BaseCommand
		{
			cmd.Config = Config;
			cmd.Session = Session;
			cmd.Token = Token;
			cmd.Login = Login;
			cmd.Settings = Settings;
			cmd.LocalSettings = LocalSettings;
			cmd.Configuration = Configuration;
			cmd.Cleaner = Cleaner;
			return cmd;
		}

		public virtual void Dispose()
		{
			if (ownSession) {
				Session?.Dispose();
				Session = null;
				ownSession = false;
			}
			if (ownCleaner) {
				cleaner?.Dispose();
				cleaner = null;
				ownCleaner = false;
			}
		}
	}
}
