using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Models.Results;
using Caliburn.Micro;
using log4net;
using NHibernate;
using NHibernate.Linq;
using WindowManager = DrateMex.Net.Client.Config.Caliburn.WindowManager;

namespace DrateMex.Net.Client.ViewModels
{
	/// <summary>
	/// Base of the program's screens: database access through Env, reload on changes of the
	/// tracked tables, dialogs and results, printing and export plumbing. Every NotifyValue
	/// property left null by the derived class is created here.
	/// </summary>
	public partial class SlimScreen : Screen
	{
		public enum ErrorHanding
		{
			// Logged only.
			None,
			// Logged and shown to the user.
			Notify
		}

		private readonly Subject<object> reload = new Subject<object>();
		private WindowManager manager;
		private ShellViewModel shell;
		private TableSettings tableSettings;

		public SlimScreen()
		{
			this.InitFields();
			Env = Env.Current;
			Log = LogManager.GetLogger(GetType());
			CloseCancellation = new CancellationDisposable();
			OnCloseDisposable = new CompositeDisposable(CloseCancellation);
			DbReloadToken = reload.AsObservable();
			ResultsSink.Subscribe(x => ProcessResult(ExecuteAsync(x)));
			// A screen exports an [Export] property, or as its own Export() does.
			var exportable = GetType().GetProperties().FirstOrDefault(x => x.IsDefined(typeof(ExportAttribute)))?.Name
				?? (GetType().GetMethod(nameof(Export), Type.EmptyTypes).DeclaringType != typeof(SlimScreen) ? nameof(Export) : null);
			CanExport.Value = exportable != null && Login?.CanExport(this, exportable) != false;
		}

		public Env Env { get; set; }
		public ILog Log { get; }
		public Config.Config Config => Env?.Config;
		public IScheduler UiScheduler => Env?.UiScheduler ?? CurrentThreadScheduler.Instance;
		public ReactiveUI.IMessageBus Bus => Env?.Bus;
		public NotifyValue<Settings> Settings => Env?.Settings;
		public NotifyValue<LocalSettings> LocalSettings => Env?.LocalSettings;
		public Login Login => Env?.Login.Value;
		public Models.App App => Env?.App.Value;
		public Address[] Addresses { get; protected set; } = new Address[0];

		// The dialogs of the program; resolved when first used, so a screen can be built without a UI.
		public WindowManager Manager
		{
			get => manager ?? (manager = (WindowManager)IoC.Get<IWindowManager>());
			set => manager = value;
		}

		// The shell that conducts this screen, or the program's shell for dialogs.
		public ShellViewModel Shell
		{
			get => shell ?? Parent as ShellViewModel ?? Env?.Shell;
			set => shell = value;
		}

		public GQLClient GQLClient => Shell?.GQLClient;
		public GQLClient GQLServiceClient => Shell?.GQLServiceClient;

		public AsyncOperationIndicator IsAsyncOperationInProgress { get; } = new AsyncOperationIndicator();
		public CancellationDisposable CloseCancellation { get; }
		public CompositeDisposable OnCloseDisposable { get; }
		public Subject<IResult> ResultsSink { get; } = new Subject<IResult>();

		// Fires once the screen has loaded, on Update and on every change of a tracked table.
		public IObservable<object> DbReloadToken { get; }

		// Commands of the screen offered by the command palette.
		public ObservableCollection<NamedCommand> Commands { get; } = new ObservableCollection<NamedCommand>();
		// The menus hold their items as objects: a screen that needs no WPF type loads without WPF.
		public ObservableCollection<object> ExportItems { get; } = new ObservableCollection<object>();
		public ObservableCollection<object> PrintMenuItems { get; } = new ObservableCollection<object>();
		public NotifyValue<bool> CanExport { get; set; }

		public bool CanPrint => Login?.HasPermission(Permission.ShortcutPrintMap, GetType()) != false;
		public bool IsView { get; set; }
		public string LastOperation { get; set; }
		public string PrinterName { get; set; }

		public TableSettings TableSettings => tableSettings ?? (tableSettings = new TableSettings(this));

		protected override void OnInitialize()
		{
			base.OnInitialize();
			ProcessResult(Init());
		}

		private async Task Init()
		{
			await LoadAddresses();
			var load = Load();
			if (load != null)
				await load;
			Update();
		}

		protected override void OnDeactivate(bool close)
		{
			if (close)
				OnCloseDisposable.Dispose();
			base.OnDeactivate(close);
		}

		protected virtual async Task LoadAddresses()
		{
			Addresses = await Query(s => s.Query<Address>().OrderBy(x => x.Name).ToArray());
		}

		// Loads the screen once its addresses are known; may return null when there is nothing to wait for.
		public virtual Task Load()
		{
			return Task.CompletedTask;
		}

		// The Назад button of a screen: back to the screen beneath it.
		public void NavigateBackward()
		{
			Shell.NavigateBack();
		}

		// Reloads everything that listens to DbReloadToken.
		public void Update()
		{
			reload.OnNext(null);
		}

		public void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			NotifyOfPropertyChange(propertyName);
		}

		public Task Session(Action<ISession> action) => Env.Session(action);
		public Task<T> Session<T>(Func<ISession, T> action) => Env.Session(action);
		public Task Query(Action<IStatelessSession> action) => Env.Query(action);
		public Task<T> Query<T>(Func<IStatelessSession, T> query) => Env.Query(query);
		public Task Execute(Action<IStatelessSession> action) => Env.Execute(action);

		public Task<ISessionAsync> OpenSessionAsync()
		{
			return Env.SessionAsync(CloseCancellation.Token, IsAsyncOperationInProgress);
		}

		public Task<ISessionAsync> SessionAsync(CancellationToken token = default(CancellationToken))
		{
			return Env.SessionAsync(token, IsAsyncOperationInProgress);
		}

		public IObservable<T> RxQuery<T>(Func<IStatelessSession, T> query)
		{
			return RxQuery(null, query, ErrorHanding.Notify);
		}

		// One result on the UI scheduler; a failure ends the sequence empty, so a reload chain survives it.
		public IObservable<T> RxQuery<T>(AsyncOperationIndicator indicator, Func<IStatelessSession, T> query,
			ErrorHanding errorHanding = ErrorHanding.Notify)
		{
			return Observable.Defer(() => {
				if (indicator != null)
					indicator.Level++;
				return Env.RxQuery(query, CloseCancellation.Token)
					.Finally(() => {
						if (indicator != null)
							UiScheduler.Schedule(() => indicator.Level--);
					})
					.Catch<T, Exception>(e => {
						HandleError(e, errorHanding);
						return Observable.Empty<T>();
					});
			});
		}

		public IObservable<object> RxTrackDb(Type type, object id = null)
		{
			return Bus.Listen<DbChangedMessage>()
				.Where(x => x.Type == type && (id == null || x.Ids == null || x.Ids.Contains(id)))
				.Cast<object>()
				.ObserveOn(UiScheduler);
		}

		// Reloads the screen whenever rows of the type (or the one row) are written.
		public void TrackDb(Type type, object id = null)
		{
			OnCloseDisposable.Add(RxTrackDb(type, id).Subscribe(x => reload.OnNext(x)));
		}

		public void NotifyDbChanged(Type type, params object[] ids)
		{
			Bus.SendMessage(new DbChangedMessage(type, this, ids.Length == 0 ? null : ids));
		}

		// Raises the busy level until disposed.
		public IDisposable TryLockUI2()
		{
			IsAsyncOperationInProgress.Level++;
			return Disposable.Create(() => IsAsyncOperationInProgress.Level--);
		}

		public void Enqueue(Action action)
		{
			UiScheduler.Schedule(action);
		}

		public Task ExecuteAsync(IResult result)
		{
			return (Env?.ResultRunner ?? (x => x.ExecuteAsync()))(result);
		}

		public Task Dialog(IScreen screen, bool fullScreen = false, bool resizable = false)
		{
			return ExecuteAsync(new DialogResult(screen, fullScreen, resizable));
		}

		// The user's yes or no; virtual, so that a question can be answered where its message box cannot show.
		public virtual bool Confirm(string question)
		{
			return Manager.Question(question, MessageBoxButton.YesNo) == MessageBoxResult.Yes;
		}

		// The first validation error of the entity is shown to the user.
		public bool IsValid(object entity)
		{
			if (!(entity is IDataErrorInfo2 value))
				return true;
			var error = value.FieldsForValidate.Select(x => value[x]).FirstOrDefault(x => !string.IsNullOrEmpty(x));
			if (error == null)
				return true;
			Manager.Warning(error);
			return false;
		}

		public IEnumerable<IResult> Preview(string name, IFixedDocumentBuilder document)
		{
			yield return new DialogResult(new PrintPreviewViewModel(new PrintResult(name, document)), true);
		}

		public Task PreviewAsync(IFixedDocumentBuilder document, string name = null)
		{
			return ExecuteAsync(new DialogResult(new PrintPreviewViewModel(new PrintResult(name ?? DisplayName, document)), true));
		}

		// The screen's grid (Items where it has several) printed under the screen's name; null where its view has no grid.
		// A loop, not a lambda: one over a grid would share the class's compiler-made class, which then fails under Mono.
		public virtual PrintResult Print()
		{
			DataGrid grid = null;
			foreach (var found in GetControls(GetView()))
				if (grid == null || found.Name == "Items")
					grid = found;
			return grid == null ? null : new PrintResult(DisplayName, new TableDoc(DisplayName, grid));
		}

		public virtual IResult Export()
		{
			return null;
		}

		public IEnumerable<DataGrid> GetControls(object view)
		{
			return (view as DependencyObject)?.Descendants<DataGrid>() ?? Enumerable.Empty<DataGrid>();
		}

		// The rows of the grid as the view shows them (sorted, filtered); null without a view or grid.
		public IList<T> GetItemsFromView<T>(string gridName)
		{
			var grid = GetControls(GetView()).FirstOrDefault(x => x.Name == gridName);
			return grid?.Items.OfType<T>().ToList();
		}

		public void ResetView(DataGrid grid)
		{
			TableSettings.Reset(grid);
		}

		// The constructor arguments the shell uses to build the screen anew.
		public virtual object[] GetRebuildArgs()
		{
			return new object[0];
		}

		// The value is kept between instances of the screen while the program runs.
		public void SessionValue<T>(NotifyValue<T> value, string key)
		{
			if (Env.SessionValues.TryGetValue(key, out var saved))
				value.Value = (T)saved;
			OnCloseDisposable.Add(value.Subscribe(x => Env.SessionValues[key] = x));
		}

		// A client for the company server, signed in as the user when one is known.
		public Task<HttpClient> GetHttpClient(Login login = null)
		{
			login = login ?? Login;
			var handler = new HttpClientHandler {
				Proxy = Settings?.Value?.GetProxy()
			};
			if (login != null) {
				handler.PreAuthenticate = true;
				handler.Credentials = new System.Net.NetworkCredential(login.Identity, login.Password);
			}
			var handlers = Settings?.Value?.Handlers().ToArray() ?? new DelegatingHandler[0];
			var client = HttpClientFactory.Create(handler, handlers);
			client.BaseAddress = Config.BaseUrl;
			if (App != null)
				client.DefaultRequestHeaders.Add("App-Id", App.Id.ToString());
			return Task.FromResult(client);
		}

		// Awaits a request of the server and fails with its answer when it is not a success.
		public async Task<HttpResponseMessage> Wait(string name, HttpClient client, Task<HttpResponseMessage> request)
		{
			IsAsyncOperationInProgress.Level++;
			try {
				var response = await request;
				if (!response.IsSuccessStatusCode) {
					var text = response.Content == null ? null : await response.Content.ReadAsStringAsync();
					Log.Error($"Запрос {name} завершился ошибкой {(int)response.StatusCode}: {text}");
					throw new EndUserException($"Не удалось выполнить запрос '{name}', сервер ответил {(int)response.StatusCode} {response.ReasonPhrase}");
				}
				return response;
			}
			finally {
				IsAsyncOperationInProgress.Level--;
			}
		}

		// Synchronisation in the foreground, with the dialog of its progress; the open screens are told what came.
		public async Task Sync()
		{
			var command = new SyncCommand();
			await ExecuteAsync(new TaskResult(Config, command, new Dialogs.SyncViewModel(command, UiScheduler)) { Manager = Manager });
			SyncCommand.Notify(command.ImportedTables?.Length > 0 ? UpdateResult.OK : UpdateResult.NotReload, command.ImportedTables);
		}

		// Asks the background synchronisation to run now.
		public void BackgroundSync()
		{
			Env.NeedBackgroundSync.Set();
		}

		public async Task BackgroundSyncAndWait(TimeSpan timeout)
		{
			Config.BackgroundSyncComplete.Reset();
			BackgroundSync();
			await Config.BackgroundSyncComplete.WaitAsync(timeout, CloseCancellation.Token);
		}

		// A marked code scanned into a document: true when the marking system's state of the code
		// forbids adding it (the user is told why), false when it may be added.
		public async Task<bool> CheckSgtinHS(BaseDoc doc, string barcode, Stock stock = null)
		{
			string warning;
			await using (var session = await OpenSessionAsync())
				warning = await SgtinAction.CheckSgtin(session, doc, barcode, stock);
			if (string.IsNullOrEmpty(warning))
				return false;
			Manager.Warning(warning);
			return true;
		}

		private void HandleError(Exception e, ErrorHanding errorHanding)
		{
			if (e is OperationCanceledException)
				return;
			Log.Error($"Ошибка в '{DisplayName}'", e);
			if (errorHanding != ErrorHanding.Notify)
				return;
			var message = (e as EndUserException ?? e.InnerException as EndUserException)?.Message;
			if (message != null)
				Manager.Warning(message);
			else
				Manager.Error("Не удалось выполнить операцию, попробуйте повторить операцию позднее");
		}

		// Errors of fire-and-forget work are shown, not lost.
		private void ProcessResult(Task task)
		{
			task.ContinueWith(t => {
				if (t.IsFaulted)
					UiScheduler.Schedule(() => HandleError(t.Exception.GetBaseException(), ErrorHanding.Notify));
			}, TaskContinuationOptions.ExecuteSynchronously);
		}
	}
}
