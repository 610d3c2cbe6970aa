using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Caliburn.Micro;
using Common.Tools;
using DrateMex.Contract;
using DrateMex.Net.Client;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.HonestSign.Xml;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Waybills.UploadMarking;
using Marking.Server;
using NHibernate.Linq;
using Xunit;
using Address = DrateMex.Net.Client.Models.Address;
using Document = DrateMex.Net.Client.Models.HonestSign.Xml.Document;

namespace DrateMex.Net.Tests
{
	// Medicine marking through the program's screens: the shell opens "Активный обмен с ИС Честный знак"
	// (UploadMarking), whose tabs send the closed documents' codes through HsClient to the marking-system stand-in
	// with the test signature (LocalSettings.DebugUseTestSign, a certificate of CurrentUser\My), read the receipts,
	// show the rejected ones and take in an incoming 601. The window manager cannot load without WPF (IoC gives
	// none), so no test takes a path that shows a message box or a window. The round trip of the XML documents and
	// the code states stay on the models: no screen is needed for the first, and the sale and scan screens that
	// change code states (Frontend, Marking) are not driven here.
	[Collection("Database")]
	public class MarkingTests : IDisposable
	{
		private const string Gtin = "04601234567893";
		private const string Pharmacy = "00000000100001";
		private const string Supplier = "00000000200001";
		private static readonly DateTime Day = new DateTime(2026, 3, 5);
		private readonly MarkingServer server = new MarkingServer(18310).Start();
		private readonly Func<Type, string, object> getInstance = IoC.GetInstance;
		private readonly Client.ViewModels.Env env;
		private readonly ShellViewModel shell;
		private readonly Address address = new Address { Name = "Аптека на Ленина", HonestSignId = Pharmacy };
		private readonly Client.Models.App app = new Client.Models.App { Id = 12 };
		private readonly Login login = new Login { Id = 3, Name = "Иванова" };

		public MarkingTests()
		{
			server.AddClient("pharmacy", "secret", server.AddMember("Аптека", "7701000001", Pharmacy));
			server.AddMember("Поставщик", "7702000002", Supplier);
			TestCertificate.Get();
			var config = TestDatabase.FreshConfig();
			config.RootDir = Directory.CreateDirectory(Path.Combine(config.RootDir, "marking")).FullName;
			Client.Program.ConfigureLogging(config);
			env = AppBootstrapper.InitDatabase(config);
			login.ActiveApp = app;
			var settings = env.Settings.Value;
			settings.HsUrl = server.Url.ToString();
			settings.HsClientId = "pharmacy";
			settings.HsClientSecret = "secret";
			settings.HsCert = DigitalSignature.GetListCertificate().First(x => x.StartsWith(TestCertificate.Name));
			settings.Waybills.Add(new WaybillSettings { Settings = settings, BelongsToAddress = address, HonestSignId = Pharmacy });
			env.LocalSettings.Value.DebugUseTestSign = true;
			env.Session(s => {
				s.Save(address);
				s.SaveOrUpdate(settings);
				s.SaveOrUpdate(env.LocalSettings.Value);
			}).Wait();
			IoC.GetInstance = (type, key) => null;
			shell = new ShellViewModel(env);
		}

		public void Dispose()
		{
			// Closing the screen closes its connection and ends its "exchange in use" heartbeat.
			shell.CloseAll();
			IoC.GetInstance = getInstance;
			server.Dispose();
		}

		private static string Code(int n) => Gtin + "SERIAL" + n.ToString("0000000");

		private static OrderDetail[] Orders(params int[] codes)
			=> codes.Select(x => new OrderDetail { SgtinId = Code(x), Cost = 100.5m, Vat = 9.14m }).ToArray();

		// As ShellViewModel.ShowUploadMarking opens the screen; its Load connects to the marking system. The wait
		// window is a WPF window: its scheduler here never runs, so it is never shown. The tab in front is not
		// refreshed by Load: UploadMarkingCurrent.Refresh ends in CheckCreateReturnDoc, which cannot run without WPF
		// (its TextDoc makes a FlowDocument), so the tests make the calls Refresh makes before it.
		private Task<UploadMarking> Open()
		{
			var screen = new UploadMarking();
			screen.WaitDialog = new WaitDialog(screen.Manager, new HistoricalScheduler());
			screen.UploadMarkingDocsReadyAndSent.IsActive.Value = false;
			shell.Navigate(screen);
			return Loaded(screen);
		}

		// The shell is not shown, so not active: the screen is activated as an active shell activates it.
		private static async Task<T> Loaded<T>(T screen) where T : SlimScreen
		{
			var loaded = screen.DbReloadToken.FirstAsync().ToTask();
			((IActivate)screen).Activate();
			Assert.Same(loaded, await Task.WhenAny(loaded, Task.Delay(10000)));
			return screen;
		}

		// A closed write-off of one marked pack with its scanned code, as the write-off editor and its marking scan leave it.
		private async Task<SgtinAction> Writeoff(string code)
		{
			var stock = new Stock { Address = address, Product = "Аспирин", Quantity = 1, SupplierCost = 110, RetailCost = 150, Nds = 10, KatMark = 1, Gtin = Gtin };
			await env.Session(s => s.Save(stock));
			var doc = new WriteoffDoc(address, app, login);
			await env.Execute(s => doc.Create(s, app, login, true));
			var (line, log, reserve) = doc.AddLine(stock, 1);
			await env.Session(s => {
				s.Save(line);
				s.Save(log);
				s.Save(reserve);
				s.Update(stock);
			});
			var action = new SgtinAction(code, line);
			action.Confirm();
			await env.Session(s => {
				action.Save(s);
				s.Load<WriteoffDoc>(doc.Id).PostWithNewQuantities(s, login, null);
			});
			return action;
		}

		private Task<SgtinAction> Stored(SgtinAction action) => env.Query(s => s.Get<SgtinAction>(action.Id));

		[Fact]
		public void Sent_document_types_read_back_the_same()
		{
			var now = new DateTime(2026, 3, 5, 10, 11, 12, DateTimeKind.Local);
			var items = new SsccOrSgtin[] { new SgtinValue { Value = Code(1) }, new SsccValue { Value = "046012345678901234" } };
			var bodies = new BaseDocument[] {
				new _415_MoveOrder { SubjectId = Pharmacy, ReceiverId = Supplier, OperationDate = now, DocumentNumber = "N1", DocumentDate = Day,
					TurnoverType = TurnoverType.Sale, FundsType = FundsType.Own, ContractType = ContractType.Sale, Orders = new ShipmentOrder { Items = Orders(1, 2) } },
				new _416_RecipientReceived { SubjectId = Pharmacy, ShipperId = Supplier, OperationDate = now, DocumentNumber = "N2", DocumentDate = Day,
					ReceiveType = ReceiveType.Receipt, FundsType = FundsType.Own, ContractType = ContractType.Sale,
					Orders = new ReceiveOrder { Items = Orders(1).Append(new OrderDetail { SsccDetail = new SsccDetail { Sscc = "046012345678901234" } }).ToArray() } },
				new _417_MoveDefective { SubjectId = Pharmacy, ReceiverId = Supplier, OperationDate = now, DocumentNumber = "N3", DocumentDate = Day,
					SgtinSscc = new SgtinSsccDetail { Sgtin = new[] { Code(1) }, Sscc = new[] { "046012345678901234" } } },
				new _431_MovePlace { SubjectId = Pharmacy, ReceiverId = "00000000100002", OperationDate = now, DocumentNumber = "N4", DocumentDate = Day,
					Orders = new MoveOrderDetail { Items = items } },
				new _441_MoveUnregisteredOrder { SubjectId = Pharmacy, OperationDate = now, ContractType = ContractType.Sale, DocumentNumber = "N5", DocumentDate = Day,
					Receiver = new ReceiverInfo { Info = new ReceiverInn { Inn = new UlInn { Inn = "7703000003", Kpp = "770301001" } } },
					Orders = new ShipmentOrder { Items = Orders(1) } },
				new _552_Withdrawal { SubjectId = Pharmacy, OperationDate = now, DocumentNumber = "N6", DocumentDate = Day,
					WithdrawalType = WithdrawalType.WriteoffHumanitarianAssistance, Country = "RU", Orders = new WithdrawalOrderDetail { Items = items } },
				new _701_Accept { SubjectId = Pharmacy, CounterPartyId = Supplier, OperationDate = now, Orders = new OrderDetails { Items = items } },
				new _702_Posting { SubjectId = Pharmacy, ReceiveType = ReceiveType.ReSort, ShipperInfo = new ShipperInfo { Inn = "7702000002", Kpp = "770201001" },
					OperationDate = now, DocumentNumber = "N7", DocumentDate = Day, ContractType = ContractType.Sale, FundsType = FundsType.Own,
					Orders = new ReceiveOrder { Items = Orders(1, 2) } },
				new _912_SsccUnpack { SubjectId = Pharmacy, OperationDate = now, Ssccs = new[] { "046012345678901234", "046012345678905678" } },
			};

			// The wire format must not follow the machine's culture.
			var culture = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
			try {
				foreach (var body in bodies) {
					var xml = new Document(body).ToString();
					// As HsClient.GetDocument reads a downloaded document.
					var read = (Document)new XmlSerializer(typeof(Document)).Deserialize(new StringReader(xml));

					Assert.IsType(body.GetType(), read.Body);
					Assert.Equal(body.DocumentType, read.Body.DocumentType);
					Assert.Equal(xml, read.ToString());
				}
			}
			finally {
				CultureInfo.CurrentCulture = culture;
			}
		}

		// The tab's Upload of its one document, then what its Refresh does next: ProcessSendStatus reads the receipt.
		private static async Task Send(UploadMarkingCurrent tab)
		{
			await tab.LoadUploads();
			var item = Assert.Single(tab.Uploads);
			item.SelectedForUpload = true;
			tab.CurrentUpload.Value = item;
			await tab.Upload();
			Assert.True(await tab.ProcessSendStatus());
		}

		[Fact]
		public async Task Sent_writeoff_is_accepted_and_its_receipt_processes_the_document()
		{
			server.AddSgtin(Code(1), Gtin, Pharmacy);
			var action = await Writeoff(Code(1));
			var screen = await Open();

			await Send(screen.UploadMarkingDocsReadyAndSent);

			var sent = await Stored(action);
			Assert.Equal(SgtinActionStatus.Processed, sent.Status);
			Assert.Equal(sent.RequestId, sent.ConfirmId);
			var document = await env.Query(s => s.Get<MarkingDocument>(sent.RequestId.Value));
			Assert.Equal(Client.Models.HonestSign.Xml.DocumentType._552_Withdrawal, document.DocumentType);
			Assert.Equal(DocumentProcesses.Accepted, document.Processed);
			Assert.Equal("out_of_circulation", server.Sgtins[Code(1)].Status);
			var success = screen.UploadMarkingDocsWithSuccess;
			await success.Refresh();
			Assert.Equal(action.DocId, Assert.Single(success.Uploads).DocId);
		}

		// The archive (HonestSign.Index, as the shell opens it) connects on Load and lists, among the outgoing
		// documents, the one the exchange screen's tab sent.
		[Fact]
		public async Task Archive_lists_the_sent_document()
		{
			server.AddSgtin(Code(1), Gtin, Pharmacy);
			var action = await Writeoff(Code(1));
			await Send((await Open()).UploadMarkingDocsReadyAndSent);

			shell.ShowHonestSign();
			var archive = Assert.IsType<Client.ViewModels.HonestSign.Index>(shell.ActiveItem);
			archive.TypeFilter.Value = Client.Models.HonestSign.Json.DocumentType.Outcome;
			await Loaded(archive);
			Assert.Equal((await Stored(action)).RequestId, Assert.Single(archive.Items.Value).Id);
		}

		// An incoming 415 in the archive: the document shown (as BaseDocumentView.OnViewLoaded loads it) lists its codes.
		[Fact]
		public async Task Archive_shows_the_codes_of_an_incoming_415()
		{
			server.AddSgtin(Code(1), Gtin, Supplier);
			server.AddIncoming(Pharmacy, new Document(new _415_MoveOrder { SubjectId = Supplier, ReceiverId = Pharmacy, OperationDate = SystemTime2.Now(),
				DocumentNumber = "П-19", DocumentDate = SystemTime2.Today(), TurnoverType = TurnoverType.Sale, Orders = new ShipmentOrder { Items = Orders(1) } }).ToString());
			shell.ShowHonestSign();
			var archive = Assert.IsType<Client.ViewModels.HonestSign.Index>(shell.ActiveItem);
			archive.TypeFilter.Value = Client.Models.HonestSign.Json.DocumentType.Income;
			var shown = archive.Document.Where(x => x != null).FirstAsync().Timeout(TimeSpan.FromSeconds(10)).ToTask();
			await Loaded(archive);
			var view = Assert.IsType<Client.ViewModels.HonestSign._415_MoveOrder>(await shown);
			await view.Load();
			Assert.Equal(Code(1), Assert.Single(view.Sgtins.Value).Id);
		}

		// Открыть on a stocktaking's codes in the exchange opens the stocktaking.
		[Fact]
		public async Task Exchange_opens_the_stocktaking_of_its_codes()
		{
			// A stocktaking that found the marked pack missing writes its code off.
			var stock = new Stock { Address = address, Product = "Аспирин", Quantity = 1, KatMark = 1, Gtin = Gtin };
			await env.Session(s => {
				s.Save(stock);
				s.Save(new Sgtin(Code(1), stock));
			});
			var doc = new Inventory2Doc(address, app, login);
			await env.Session(s => doc.Create(s, app, login));
			doc.Lines.Add(new Inventory2Line(doc, stock, 0));
			await env.Session(s => s.Update(doc));
			Assert.True(await env.Session(s => s.Load<Inventory2Doc>(doc.Id).Post(s, login)));

			var tab = (await Open()).UploadMarkingDocsReadyAndSent;
			await tab.LoadUploads();
			tab.CurrentUpload.Value = Assert.Single(tab.Uploads);
			tab.Open();
			Assert.IsType<Client.ViewModels.Inventory.EditInventoryDoc2>(shell.ActiveItem);
		}

		// A code scanned in the waybill list lists the waybills that received it (SgtinSearch), one scanned in the
		// check list the checks that sold it (CheckSgtinSearch).
		[Fact]
		public async Task Scanned_code_finds_its_waybill_and_its_check()
		{
			var stock = new Stock { Address = address, Product = "Аспирин", Quantity = 2, RetailCost = 150, KatMark = 1, Gtin = Gtin };
			var waybill = new Waybill { ProviderDocumentId = "П-18", DocumentDate = SystemTime2.Today(), Address = address, Status = WaybillStatus.Closed };
			var line = new WaybillLine { Waybill = waybill, Product = "Аспирин", Gtin = Gtin, KatMark = 1, Quantity = 2, Stock = stock };
			await env.Session(s => {
				s.Save(stock);
				s.Save(waybill);
				s.Save(line);
				s.Save(new SgtinAction(Code(1), line));
			});
			Till.Open(env, app, login).Close(SystemTime2.Now(), CheckType.SaleBuyer,
				x => x.Lines[0].Sgtins.Add(new CheckLineSgtin(Code(1), Code(1), x.Lines[0])), (stock, 1));

			shell.ShowWaybills();
			await ((WaybillsViewModel)shell.ActiveItem).FindSgtin(Code(1));
			var waybills = await Loaded(Assert.IsType<SgtinSearch>(shell.ActiveItem));
			Assert.Equal(waybill.Id, Assert.Single(waybills.Lines.Value).Id);
			shell.ShowChecks();
			await ((Client.ViewModels.Inventory.Checks)shell.ActiveItem).FindSgtin(Code(1));
			var checks = await Loaded(Assert.IsType<Client.ViewModels.Inventory.CheckSgtinSearch>(shell.ActiveItem));
			Assert.Equal(Code(1), Assert.Single(checks.Lines.Value).Sgtin);
		}

		// The stock card: the codes of the lot in the document of a marking document (DocSgtins), the documents of a
		// code typed as its 13-character part (ShowSgtinDoc), the marking document and its receipt.
		[Fact]
		public async Task Stock_card_shows_the_codes_of_a_document_and_the_documents_of_a_code_and_opens_and_saves_the_document()
		{
			server.AddSgtin(Code(1), Gtin, Pharmacy);
			var action = await Writeoff(Code(1));
			await Send((await Open()).UploadMarkingDocsReadyAndSent);
			var sent = await env.Query(s => s.Get<MarkingDocument>(s.Get<SgtinAction>(action.Id).RequestId.Value));
			var shown = new List<SlimScreen>();
			var files = new List<string>();
			env.ResultRunner = async x => {
				if (x is OpenResult || x is SelectResult) {
					files.Add((x as OpenResult)?.Filename ?? ((SelectResult)x).Filename);
					return;
				}
				var dialog = (SlimScreen)((DialogResult)x).Model;
				if (dialog is EnterBarcodeManually input) {
					input.Barcode = Code(1).Substring(14);
					input.OK();
					return;
				}
				await dialog.Load();
				shown.Add(dialog);
			};

			shell.ShowStockAssortment();
			var card = (Client.ViewModels.Inventory.StockAssortment)shell.ActiveItem;
			card.CurrentStock.Value = await env.Query(s => s.Query<Stock>().Single());
			card.CurrentMarkingDoc.Value = sent;
			await card.ShowSgtins();
			await card.Sgtin();

			Assert.Equal(Code(1), Assert.Single(((DocSgtins)shown[0]).SgtinActions.Value).Sgtin);
			Assert.Equal(action.DocId, Assert.Single(((ShowSgtinDoc)shown[1]).Items.Value).BaseDocId);

			// The document opened, its receipt saved to the documents folder, as the archive does it.
			await card.DocumentOpen();
			await card.TicketSave();
			Assert.Equal(new[] { Path.Combine(Path.GetTempPath(), sent.Id + ".xml"), Path.Combine(env.Config.RootDir, "Честный знак", $"ticket-{sent.Id}.xml") }, files);
			Assert.All(files, x => Assert.Contains("<", File.ReadAllText(x)));
		}

		[Fact]
		public async Task Rejected_document_shows_its_errors()
		{
			server.AddSgtin(Code(1), Gtin, Supplier);
			var action = await Writeoff(Code(1));
			var screen = await Open();

			await Send(screen.UploadMarkingDocsReadyAndSent);

			var sent = await Stored(action);
			Assert.Equal(SgtinActionStatus.Error, sent.Status);
			Assert.Equal("in_circulation", server.Sgtins[Code(1)].Status);
			// The errors tab lists it; the selected item shows its receipt (EditUploadItemChanged).
			var errors = screen.UploadMarkingDocsWithError;
			var shown = errors.Ticket.Where(x => x != null).FirstAsync().ToTask();
			await errors.Refresh();
			Assert.Equal(action.DocId, Assert.Single(errors.Uploads).DocId);
			Assert.Same(shown, await Task.WhenAny(shown, Task.Delay(10000)));
			var view = Assert.IsType<Client.ViewModels.HonestSign._200_Result>(shown.Result);
			Assert.True(view.IsShowErrors);
			var document = await env.Query(s => s.Get<MarkingDocument>(sent.RequestId.Value));
			Assert.Equal(DocumentProcesses.Rejected, document.Processed);
			var error = Assert.Single(view.Doc.Errors);
			Assert.Equal($"Ошибка 2: {Code(1)} - Код принадлежит другому месту деятельности", error.ToString());
		}

		[Fact]
		public async Task Incoming_601_is_accepted_for_its_waybill()
		{
			server.AddSgtin(Code(1), Gtin, Supplier);
			server.AddSgtin(Code(2), Gtin, Supplier);
			var notice = new Document(new _601_MoveOrderNotification { SubjectId = Supplier, ReceiverId = Pharmacy, OperationDate = SystemTime2.Now(),
				DocumentNumber = "П-17", DocumentDate = SystemTime2.Today(), TurnoverType = TurnoverType.Sale, FundsType = FundsType.Own, ContractType = ContractType.Sale,
				Orders = new ShipmentOrder { Items = Orders(1, 2) } });
			server.AddIncoming(Pharmacy, notice.ToString());
			var waybill = new Waybill { ProviderDocumentId = "П-17", DocumentDate = SystemTime2.Today(), Address = address, Status = WaybillStatus.Closed };
			// Closed: its goods are in stock.
			var stock = new Stock { Address = address, Product = "Аспирин", Quantity = 2, KatMark = 1, Gtin = Gtin };
			var line = new WaybillLine { Waybill = waybill, Product = "Аспирин", Gtin = Gtin, KatMark = 1, ShipperId = Supplier, Quantity = 2, Stock = stock };
			waybill.Lines.Add(line);
			await env.Session(s => {
				s.Save(stock);
				s.Save(waybill);
				s.Save(line);
			});
			var screen = await Open();

			// The incoming tab, once shown, downloads the notice and shows it; Process matches it to the waybill.
			var income = screen.UploadMarkingDocsIncome;
			await income.Refresh();
			var doc = Assert.Single(income.Downloads);
			Assert.Equal(Client.Models.HonestSign.Xml.DocumentType._601_MoveOrderNotification, doc.DocumentType);
			Assert.True(income.CanProcess.Value);
			await income.Process();
			var processed = Assert.Single(income.Downloads);
			Assert.Equal(DocumentProcesses.Procceed, processed.Processed);
			Assert.Equal(waybill.Id, processed.Waybill.Id);
			var actions = await env.Query(s => s.Query<SgtinAction>().Where(x => x.DocId == waybill.Id).ToList());
			Assert.All(actions, x => Assert.True(x.IsForwardWaybill));

			// The codes scanned on the waybill (Marking's scan confirms them, then they wait for sending), then the
			// tab sends them as a 701.
			await env.Session(s => {
				actions.Each(x => x.Confirm());
				SgtinAction.ToWaitConfirmSgtin(s, actions);
			});
			await Send(screen.UploadMarkingDocsReadyAndSent);

			var sent = await env.Query(s => s.Query<SgtinAction>().Where(x => x.DocId == waybill.Id).ToList());
			Assert.Equal(new[] { Code(1), Code(2) }, sent.Select(x => x.Sgtin).OrderBy(x => x));
			Assert.All(sent, x => Assert.Equal(SgtinActionStatus.Processed, x.Status));
			var accept = await env.Query(s => s.Get<MarkingDocument>(sent[0].RequestId.Value));
			Assert.Equal(Client.Models.HonestSign.Xml.DocumentType._701_Accept, accept.DocumentType);
			Assert.All(new[] { Code(1), Code(2) }, x => Assert.Equal(Pharmacy, server.Sgtins[x].Owner));
		}

		// A box of a closed waybill belongs to none of its lines, so returning it alone makes no return document.
		[Fact]
		public async Task Return_of_a_box_alone_makes_no_document()
		{
			var waybill = new Waybill { ProviderDocumentId = "П-18", DocumentDate = SystemTime2.Today(), Address = address, Status = WaybillStatus.Closed };
			await env.Session(s => s.Save(waybill));
			env.Login.Value = login;
			env.App.Value = app;
			var screen = await Open();

			Assert.Empty(await screen.CreateReturnToSupplier(new[] { new SgtinAction("046012345678901234", waybill) }));
			Assert.Empty(await env.Query(s => s.Query<ReturnDoc>().ToList()));
		}

		[Fact]
		public void Sgtin_states_change_on_sale_and_writeoff()
		{
			var stock = new Stock { Id = Guid.NewGuid(), KatMark = 1, Gtin = Gtin, Quantity = 2 };
			var sold = new Sgtin(Code(1), stock);
			Assert.Throws<EndUserException>(() => new Sgtin("04607000000019SERIAL0000001", stock));

			sold.Sold(stock);

			Assert.Equal(SgtinState.Sold, sold.State);
			Assert.Null(sold.StockId);
			Assert.Throws<EndUserException>(() => sold.Sold(stock));

			var writeoff = new WriteoffDoc(new Address { HonestSignId = Pharmacy }, new Client.Models.App(), new Login()) { Id = Guid.NewGuid() };
			var action = new SgtinAction(Code(2), new WriteoffLine(writeoff, stock, 1, out _, out _));
			action.Confirm();
			Assert.Equal(SgtinActionStatus.Ready, action.Status);
			var request = Guid.NewGuid();
			action.Sended(request);
			Assert.True(action.IsSendToMarking);
			Assert.Throws<EndUserException>(() => action.Unconfirm());
			action.Confirm(request);
			Assert.Equal(SgtinActionStatus.Processed, action.Status);
		}
	}

	// A self-signed RSA certificate with its private key in CurrentUser\My, valid since yesterday (DigitalSignature.
	// Validate refuses one that starts today). Under Mono X509Store.Add keeps no private key: certmgr imports it from a
	// legacy (3DES/SHA1) PFX.
	public static class TestCertificate
	{
		public const string Name = "DrateMex marking test";
		private static readonly Lazy<X509Certificate2> certificate = new Lazy<X509Certificate2>(Create);

		public static X509Certificate2 Get() => certificate.Value;

		private static X509Certificate2 Find()
		{
			var store = new X509Store(StoreName.My);
			store.Open(OpenFlags.ReadOnly);
			try {
				return store.Certificates.OfType<X509Certificate2>().FirstOrDefault(x => x.GetNameInfo(X509NameType.SimpleName, false) == Name
					&& x.HasPrivateKey && x.NotBefore.Date < DateTime.Today && x.NotAfter > DateTime.Today.AddDays(2));
			}
			finally {
				store.Close();
			}
		}

		private static X509Certificate2 Create()
		{
			var found = Find();
			if (found != null)
				return found;
			var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dratemex-cert-" + Guid.NewGuid().ToString("N"))).FullName;
			File.WriteAllText(Path.Combine(dir, "ca.cnf"), "[ca]\ndefault_ca=t\n[t]\ndatabase=index.txt\nnew_certs_dir=.\nrand_serial=yes\ndefault_md=sha256\npolicy=p\n[p]\ncommonName=supplied\n");
			File.WriteAllText(Path.Combine(dir, "index.txt"), "");
			var utc = DateTime.UtcNow;
			Run(dir, "openssl", $"req -new -newkey rsa:2048 -nodes -keyout k.pem -subj \"/CN={Name}\" -out r.csr");
			Run(dir, "openssl", $"ca -batch -selfsign -config ca.cnf -keyfile k.pem -in r.csr -out c.pem -notext -startdate {utc.AddDays(-2):yyMMddHHmmss}Z -enddate {utc.AddYears(1):yyMMddHHmmss}Z");
			Run(dir, "openssl", "pkcs12 -export -legacy -in c.pem -inkey k.pem -out t.pfx -passout pass:pw");
			var store = new X509Store(StoreName.My);
			store.Open(OpenFlags.ReadWrite);
			store.Add(new X509Certificate2(Path.Combine(dir, "t.pfx"), "pw"));
			store.Close();
			if (Type.GetType("Mono.Runtime") != null)
				Run(dir, "certmgr", "-importKey -c -p pw My t.pfx");
			Directory.Delete(dir, true);
			return Find() ?? throw new Exception("The test certificate did not reach CurrentUser\\My with its private key");
		}

		private static void Run(string dir, string exe, string args)
		{
			var process = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true });
			var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
			process.WaitForExit();
			if (process.ExitCode != 0)
				throw new Exception($"{exe} {args} failed: {output}");
		}
	}
}
