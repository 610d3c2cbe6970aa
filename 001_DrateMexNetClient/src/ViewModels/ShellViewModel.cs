using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory.Cashbox;
using DrateMex.Net.Client.ViewModels.Orders;
using DrateMex.Net.Client.ViewModels.Parts;
using DrateMex.Net.Client.Views.Login;
using Caliburn.Micro;
using log4net;
using NHibernate.Linq;
using WindowManager = DrateMex.Net.Client.Config.Caliburn.WindowManager;

namespace DrateMex.Net.Client.ViewModels
{
	/// <summary>
	/// The main window: signs the user in, keeps the current address and the GraphQL clients, and conducts the
	/// screens as a stack: Navigate opens a screen over the current one, closing it returns to the one beneath,
	/// NavigateRoot starts the stack anew. Scans go to an open dialog that takes them, else to the screen on top.
	/// </summary>
	public class ShellViewModel : Conductor<IScreen>.Collection.OneActive, INavigator
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(ShellViewModel));

		// The editors of the documents, opened with the document's id.
		private static readonly Dictionary<InventoryDocType, Func<Guid, IScreen>> editors = new Dictionary<InventoryDocType, Func<Guid, IScreen>> {
			{ InventoryDocType.Waybill, x => new WaybillDetails2(x) },
			{ InventoryDocType.Inventory, x => new EditInventoryDoc(x) },
			{ InventoryDocType.Reassessment, x => new EditReassessmentDoc(x) },
			{ InventoryDocType.Writeoff, x => new EditWriteoffDoc(x) },
			{ InventoryDocType.Return, x => new EditReturnToSupplierDoc(x) },
			{ InventoryDocType.Displacement, x => new EditDisplacementDoc(x) },
			{ InventoryDocType.Shipping, x => new EditShippingDoc(x) },
			{ InventoryDocType.Inventory2, x => new EditInventoryDoc2(x) },
			{ InventoryDocType.Quarantine, x => new EditQuarantineDoc(x) },
			{ InventoryDocType.Unpacking, x => new EditUnpackingDoc(x) },
			{ InventoryDocType.SsccUnpack, x => new WaybillDetails2(x) },
			{ InventoryDocType.Check, x => new CheckDetails(x) },
		};

		private WindowManager manager;

		public ShellViewModel(Env env)
		{
			Env = env;
			env.Shell = this;
			DisplayName = "DrateMex.Net";
			Trace = new Trace { Shell = this };
			CurrentAddress.Subscribe(x => log.Debug($"Текущий адрес {x?.Name}"));
		}

		public Env Env { get; }
		public Config.Config Config => Env.Config;
		public Login Login => Env.Login.Value;
		public Trace Trace { get; }

		public WindowManager Manager
		{
			get => manager ?? (manager = (WindowManager)IoC.Get<IWindowManager>());
			set => manager = value;
		}

		public Address[] Addresses { get; private set; } = new Address[0];
		public NotifyValue<Address> CurrentAddress { get; } = new NotifyValue<Address>();

		public GQLClient GQLClient { get; private set; }
		public GQLClient GQLServiceClient { get; private set; }

		// Ends the background work of the session (the background sync) when the program closes.
		public CancellationDisposable CancelDisposable { get; } = new CancellationDisposable();

		// Ordering from suppliers (offers, the order batch) is not part of this program.
		public bool IsOrderEnabled { get; set; }

		// The first start of a copy, or the updater restarted the program: the data are loaded after sign-in.
		public bool SyncOnStart { get; set; }

		public IEnumerable<IScreen> NavigationStack => Items;

		protected override void OnInitialize()
		{
			base.OnInitialize();
			Start().ProcessResult();
		}

		protected override void OnDeactivate(bool close)
		{
			if (close)
				CancelDisposable.Dispose();
			base.OnDeactivate(close);
		}

		/// <summary>
		/// Signs the user in, loads the addresses, shows the main screen, under what the update's summary opens, and
		/// starts the background sync. When the user gives up signing in, the program closes.
		/// </summary>
		public async Task Start()
		{
			try {
				await Authenticate();
			}
			catch (OperationCanceledException) {
				TryClose();
				return;
			}
			await Init();
			NavigateRoot(new Main());
			// The first start loads the data; a later one offers to when they never came or are older than 8 hours.
			if (SyncOnStart || Env.LocalSettings.Value.CheckUpdateCondition() is string question && Confirm(question)) {
				SyncOnStart = false;
				await Update();
			}
			// The background work runs off the window's thread: its exchanges are synchronous.
			Task.Run(() => SyncCommand.Start(Config, Env.Login, Env.App, Env.LocalSettings, GQLServiceClient,
				CancelDisposable.Token, Env.NeedBackgroundSync)).LogResult();
			Task.Run(() => Models.Inventory.SendCheckVideos.Start(Config, Env.Login, Env.App, Env.LocalSettings, GQLServiceClient,
				CancelDisposable.Token)).LogResult();
		}

		// The user's yes or no; virtual, as SlimScreen.Confirm, so that a question can be answered where its message box
		// cannot show.
		public virtual bool Confirm(string question)
		{
			return Manager.Question(question, System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes;
		}

		/// <summary>
		/// The update from the server: a newer program (installed at the next start) or the data of the copy, then the
		/// summary of what came. A failure is logged and the work goes on with the data at hand.
		/// </summary>
		public async Task Update()
		{
			var command = new UpdateCommand();
			try {
				await Env.ResultRunner(new TaskResult(Config, command, new Dialogs.SyncViewModel(command, Env.UiScheduler)) { Manager = Manager });
			}
			catch (Exception e) {
				log.Error("Не удалось загрузить данные с сервера", e);
				return;
			}
			// The background sync reads IsStockEnabled of the copy and LastSync of these settings.
			Login.ActiveApp = Env.App.Value = await Env.Query(s => s.Query<Models.App>().First());
			Env.LocalSettings.Value = await Env.Query(s => s.Query<LocalSettings>().First());
			await Env.ReloadSettings();
			await LoadAddresses();
			if (command.ImportedTables != null)
				await Env.ResultRunner(new DialogResult(new Dialogs.PostUpdate(command.ImportedTables)));
		}

		/// <summary>
		/// The first start asks for the phone login and the program copy, later starts for an employee of the copy;
		/// a copy without employees (its data never came) starts as the first time.
		/// Throws OperationCanceledException when the user closes the dialog.
		/// </summary>
		public async Task Authenticate()
		{
			var app = await Env.Query(s => s.Query<Models.App>().FirstOrDefault());
			Login login;
			if (app == null || !await Env.Query(s => s.Query<Login>().Any(x => !x.Disabled))) {
				var first = new FirstLogin();
				await Env.ResultRunner(new DialogResult(first));
				app = await Env.Query(s => s.Query<Models.App>().FirstOrDefault());
				if (app == null)
					throw new OperationCanceledException();
				login = await Env.Query(s => s.Get<Login>(first.LoginAttrs.Id)) ?? new Login(first.LoginAttrs);
				login.UpdatePassword(first.LoginAttrs.Password);
				// The employees and the settings of the copy come with the first update.
				SyncOnStart = true;
			}
			else {
				var auth = new AuthEmployee();
				await Env.ResultRunner(new DialogResult(auth));
				login = auth.CurrentLogin.Value;
			}
			login.ActiveApp = app;
			Env.App.Value = app;
			Env.Login.Value = login;
			log.Info($"Вход пользователя {login.Identity}, копия программы {app.Id}");
		}

		// The session of a signed-in user: the GraphQL clients and the addresses.
		public async Task Init()
		{
			Func<Task<StatusResponse>> remoteConfig = () => Task.Run(()
				=> HttpHelper.GetRemoteConfig(Env.Settings.Value, Env.LocalSettings, Config));
			GQLClient = new GQLClient(GQLClientType.Api, Login, Env.App.Value, Env.Settings.Value, remoteConfig);
			GQLServiceClient = new GQLClient(GQLClientType.Service, Login, Env.App.Value, Env.Settings.Value, remoteConfig);
			await LoadAddresses();
		}

		public async Task LoadAddresses()
		{
			Addresses = await Env.Query(s => s.Query<Address>().OrderBy(x => x.Name).ToArray());
			NotifyOfPropertyChange(nameof(Addresses));
			CurrentAddress.Value = Addresses.FirstOrDefault(x => x.Id == CurrentAddress.Value?.Id) ?? Addresses.FirstOrDefault();
		}

		public void Navigate(IScreen screen)
		{
			ActivateItem(screen);
		}

		public void NavigateRoot(IScreen screen)
		{
			CloseAll();
			ActivateItem(screen);
		}

		public void NavigateBack()
		{
			if (ActiveItem != null)
				DeactivateItem(ActiveItem, true);
		}

		// Closes the screen wherever it is in the stack.
		public void Release(IScreen screen)
		{
			DeactivateItem(screen, true);
		}

		public void CloseAll()
		{
			foreach (var item in Items.Reverse().ToArray())
				DeactivateItem(item, true);
		}

		/// <summary>
		/// A scan goes to the last open dialog that takes barcodes, else to the screen on top when it does; one
		/// typed into Trace's box to a screen that does not is answered with a warning.
		/// </summary>
		public void HandleBarcode(string barcode, bool fromTrace, string rawBarcode = null)
		{
			log.Info($"Получен штрихкод {barcode}{(fromTrace ? " (введен вручную)" : "")}");
			var target = Manager.Dialogs.LastOrDefault(x => x is IBarcodeRawAware || x is IBarcodeAware) ?? ActiveItem;
			if (target is IBarcodeRawAware raw)
				raw.BarcodeScanned(barcode, rawBarcode ?? barcode);
			else if (target is IBarcodeAware aware)
				aware.BarcodeScanned(barcode);
			else if (fromTrace)
				Manager.Warning("Текущая форма не принимает штрихкоды");
		}

		// The print and export entries of the window run what the screen on top offers, where it may.
		public IResult Print() => ActiveItem is IPrintable screen && screen.CanPrint ? screen.Print() : null;
		public IResult Export() => ActiveItem is SlimScreen screen && screen.CanExport.Value ? screen.Export() : null;

		public void OpenDoc(Guid id, InventoryDocType type)
		{
			if (!editors.TryGetValue(type, out var editor)) {
				Manager.Warning($"Документ типа '{type.GetDescription()}' нельзя открыть");
				return;
			}
			Navigate(editor(id));
		}

		public void OpenWaybill(Guid id)
		{
			OpenDoc(id, InventoryDocType.Waybill);
		}

		public void ShowSettings(string tabName) => Navigate(new SettingsViewModel(tabName));

		// The contact that the codes of a password reset go to: given, then confirmed by the code sent there.
		public async Task ShowSetupPasswordReset()
		{
			await Env.ResultRunner(new DialogResult(new SetupPasswordReset()));
			await Env.ResultRunner(new DialogResult(new SetupConfirm()));
		}

		// The order batch belongs to ordering, which this program does not have: there is nothing to reload.
		public Task Batch(string file, BatchMode mode)
		{
			if (file != null)
				Manager.Warning("Автозаказ недоступен");
			return Task.CompletedTask;
		}

		// The sections of the main menu, in the order the main screen numbers them.
		public IEnumerable<Tuple<string, System.Action>> MainMenu()
		{
			yield return Tuple.Create<string, System.Action>("Касса", ShowFrontend);
			yield return Tuple.Create<string, System.Action>("Товары", ShowCatalogs);
			yield return Tuple.Create<string, System.Action>("Расходные накладные", ShowShippingDocs);
			yield return Tuple.Create<string, System.Action>("Списание", ShowWriteoffDocs);
			yield return Tuple.Create<string, System.Action>("Инвентаризация", ShowInventoryDocs2);
			yield return Tuple.Create<string, System.Action>("Интернет заказы", ShowReservationOrders);
			yield return Tuple.Create<string, System.Action>("Товарный отчет", ShowGoodsReport);
			yield return Tuple.Create<string, System.Action>("Журнал операций", ShowActionLog);
			yield return Tuple.Create<string, System.Action>("Маркировка", ShowHonestSign);
		}

		public void ShowMain() => NavigateRoot(new Main());
		public void ShowFrontend() => Navigate(new Frontend());
		public void ShowCashOperations() => Navigate(new CashOperations());
		// An order taken from the menu is sold at the till, as from the till's own buttons.
		public void ShowReservationOrders() { ShowFrontend(); Util.LogResult(((Frontend)ActiveItem).ReservationOrders()); }
		public void ShowInternetOrders() { ShowFrontend(); Util.LogResult(((Frontend)ActiveItem).InternetOrders()); }
		public void ShowCatalogs() => Navigate(new Catalogs());
		public void ShowShippingDocs() => Navigate(new ShippingDocs());
		public void ShowWriteoffDocs() => Navigate(new WriteoffDocs());
		public void ShowQuarantineDocs() => Navigate(new QuarantineDocs());
		public void ShowInventoryDocs() => Navigate(new InventoryDocs());
		public void ShowInventoryDocs2() => Navigate(new InventoryDocs2());
		public void ShowProductInquiries() => Navigate(new ProductInquiryes());
		public void ShowMinimumResidues() => Navigate(new MinimumResidues());
		public void ShowGoodsReport() => Navigate(new GoodsReport());
		public void ShowGoodsReportDaySales() => Navigate(new GoodsReportDaySales());
		public void ShowGoodsReportDocumentDate() => Navigate(new GoodsReportDocumentDate());
		public void ShowGoodsReportDocumentDateDetailsDaySales() => Navigate(new GoodsReportDocumentDateDetailsDaySales());
		public void ShowGoodsReportWithNDS() => Navigate(new GoodsReportWithNDS());
		public void ShowMarkupReport() => Navigate(new MarkupReport());
		public void ShowChecksStatReport() => Navigate(new ChecksStatReport());
		public void ShowCashiersReport() => Navigate(new CashiersReport());
		public void ShowBonusCardReport() => Navigate(new BonusCardReport());
		public void ShowUnsoldGoodsReport() => Navigate(new UnsoldGoodsReport());
		public void ShowProductMovementReport() => Navigate(new ProductMovementReport());
		public void ShowPKUJournalReport() => Navigate(new PKUJournalReport());
		public void ShowUnpackReport() => Navigate(new UnpackReport());
		public void ShowRpDoctorGrp() => Navigate(new RpDoctorGrp());
		public void ShowMainSale() => Navigate(new MainSale());
		public void ShowCompanies() => Navigate(new Companies());
		public void ShowDoctors() => Navigate(new Doctors());
		public void ShowInsuranceCompanies() => Navigate(new InsuranceCompanies());
		public void ShowDiscountTypes() => Navigate(new DiscountTypes());
		public void ShowDiscountCards() => Navigate(new DiscountCards());
		public void ShowGiftCards() => Navigate(new GiftCards());
		public void ShowCatalogLists() => Navigate(new CatalogLists());
		public void ShowCustomBarcodes() => Navigate(new CustomBarcodes());
		public void ShowCustomSynonyms() => Navigate(new CustomSynonyms());
		public void ShowPriorities() => Navigate(new Priorities());
		public void ShowPackaging() => Navigate(new Packaging());
		public void ShowStorageShelves() => Navigate(new StorageShelves());
		public void ShowMkbCatalog() => Navigate(new MkbCatalog());
		public void ShowCustomMaxProduserCost() => Navigate(new CustomMaxProduserCostViewModel());
		public void ShowHonestSign() => Navigate(new HonestSign.Index());
		public void ShowUploadMarking() => Navigate(new Waybills.UploadMarking.UploadMarking());
		public void ShowActionLog() => Navigate(new ActionLog());
		public void ShowJournal() => Navigate(new Journal());
		public void ShowAbout() => Navigate(new About());
		public void ShowScannerConfig() => Manager.ShowDialog(new Dialogs.ScannerConfig());
		public void ShowChecks() => Navigate(new Checks());
		public void ShowKktService() => Navigate(new Inventory.Kkt.KktService());
		public void ShowStocks() => Navigate(new Stocks());
		public void ShowStockAssortment() => Navigate(new StockAssortment());
		public void ShowWaybills() => Navigate(new WaybillsViewModel());
		public void ShowDisplacementDocs() => Navigate(new DisplacementDocs());
		public void ShowReturnToSuppliers() => Navigate(new ReturnToSuppliers());
		public void ShowReassessmentDocs() => Navigate(new ReassessmentDocs());
		public void ShowBonusCards() => Navigate(new BonusCards());
		public void ShowUnpackingDocs() => Navigate(new UnpackingDocs());
		public void ShowFixCosts() => Navigate(new FixCosts());
		public void ShowTags() => Navigate(new Tags());
		public void ShowCheckDefectSeries() => Navigate(new CheckDefectSeries());
		public void ShowABCReport() => Navigate(new ABCReport());
		public void ShowXYZReport() => Navigate(new XYZReport());
		public void ShowDiscountReport() => Navigate(new DiscountReport());
		public void ShowShelfLife() => Navigate(new ShelfLife());
		public void ShowBookkeepingReport() => Manager.ShowDialog(new BookkeepingReport());
		// The searches through the lines of documents start with the last month.
		public void ShowWaybillLineSearch() => Navigate(new WaybillLineSearch(DateTime.Today.AddMonths(-1), DateTime.Today));
		public void ShowReturnLineSearch() => Navigate(new ReturnLineSearch(DateTime.Today.AddMonths(-1), DateTime.Today));
		public void ShowDisplacementLineSearch() => Navigate(new DisplacementLineSearch(DateTime.Today.AddMonths(-1), DateTime.Today));
		public void ShowReassessmentLineSearch() => Navigate(new ReassessmentLineSearch(DateTime.Today.AddMonths(-1), DateTime.Today));
		public void ShowUnpackingLineSearch() => Navigate(new UnpackingLineSearch(DateTime.Today.AddMonths(-1), DateTime.Today));
	}
}
