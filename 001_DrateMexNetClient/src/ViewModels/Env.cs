using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using Caliburn.Micro;
using NHibernate;
using NHibernate.Linq;
using ReactiveUI;
using AsyncSession = DrateMex.Net.Client.Config.NHibernate.SessionAsync;

namespace DrateMex.Net.Client.ViewModels
{
	/// <summary>
	/// What the screens of one running program share: the database, the message bus, the UI
	/// scheduler, the signed-in user and the settings. The start of the program creates it and
	/// sets Current.
	/// </summary>
	public class Env
	{
		public static Env Current { get; set; }

		// uiScheduler: the dispatcher of the WPF application; without a UI, the current thread.
		public Env(IDbScheduler scheduler, Config.Config config = null, IScheduler uiScheduler = null)
		{
			Scheduler = scheduler;
			Config = config ?? new Config.Config();
			UiScheduler = uiScheduler ?? CurrentThreadScheduler.Instance;
		}

		public IDbScheduler Scheduler { get; }
		public ISessionFactory Factory => Scheduler.Factory;
		public Config.Config Config { get; }
		public IScheduler UiScheduler { get; set; }
		public IMessageBus Bus { get; set; } = new MessageBus();

		// The main window's conductor, for screens shown outside it (dialogs).
		public ShellViewModel Shell { get; set; }

		public NotifyValue<Login> Login { get; } = new NotifyValue<Login>();
		public NotifyValue<Models.App> App { get; } = new NotifyValue<Models.App>();
		public NotifyValue<Settings> Settings { get; } = new NotifyValue<Settings>();
		public NotifyValue<LocalSettings> LocalSettings { get; } = new NotifyValue<LocalSettings>();

		// Runs the results the screens produce (dialogs, files); tests may answer them instead.
		public Func<IResult, Task> ResultRunner { get; set; } = x => x.ExecuteAsync();

		// Wakes the background synchronisation loop (SyncCommand.Start) before its timeout.
		public ManualResetEventAsync NeedBackgroundSync { get; } = new ManualResetEventAsync();

		// Values screens keep between their instances while the program runs (SessionValue).
		public Dictionary<string, object> SessionValues { get; } = new Dictionary<string, object>();

		// A stateful session in a transaction, committed when the action returns.
		public Task<T> Session<T>(Func<ISession, T> action)
		{
			return Scheduler.Query(new Task<T>(() => {
				using (var session = Factory.OpenSession())
				using (var transaction = session.BeginTransaction()) {
					var result = action(session);
					transaction.Commit();
					return result;
				}
			}));
		}

		public Task Session(Action<ISession> action)
		{
			return Session(s => {
				action(s);
				return true;
			});
		}

		// The settings as the screens read them: with their markups and waybill settings.
		public async Task ReloadSettings()
		{
			Settings.Value = await Session(s => {
				var settings = s.Query<Models.Settings>().First();
				NHibernateUtil.Initialize(settings.Markups);
				NHibernateUtil.Initialize(settings.Waybills);
				NHibernateUtil.Initialize(settings.StaticAddress);
				return settings;
			});
		}

		public Task<T> Query<T>(Func<IStatelessSession, T> query)
		{
			return Scheduler.Query(new Task<T>(() => {
				using (var session = Factory.OpenStatelessSession()) {
					var result = query(session);
					// A query handed back unrun is run while its session is open; its rows stay queryable.
					if (!(result is IQueryable rows))
						return result;
					var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(rows.ElementType));
					foreach (var row in rows)
						list.Add(row);
					return (T)list.AsQueryable();
				}
			}));
		}

		public Task Query(Action<IStatelessSession> action)
		{
			return Query(s => {
				action(s);
				return true;
			});
		}

		// The stateless action inside a transaction: all of it is written or none.
		public Task Execute(Action<IStatelessSession> action)
		{
			return Scheduler.Query(new Task(() => {
				using (var session = Factory.OpenStatelessSession())
				using (var transaction = session.BeginTransaction()) {
					action(session);
					transaction.Commit();
				}
			}));
		}

		public Task<ISessionAsync> SessionAsync(CancellationToken token = default(CancellationToken),
			AsyncOperationIndicator indicator = null)
		{
			return AsyncSession.CreateSession(Scheduler, token, indicator);
		}

		// One result on the UI scheduler; nothing when cancelled before the query ran.
		public IObservable<T> RxQuery<T>(Func<IStatelessSession, T> query, CancellationToken token = default(CancellationToken))
		{
			return Observable.FromAsync(() => token.IsCancellationRequested
					? Task.FromCanceled<T>(token)
					: Query(query))
				.Catch<T, OperationCanceledException>(_ => Observable.Empty<T>())
				.ObserveOn(UiScheduler);
		}
	}
}
