/*
 * Drives the stock documents and waybills end to end against a fresh test database, as the user
 * would. Lots are built with NewStock, and list and editor screens are opened headless through
 * Open, which activates a screen and waits for its first DbReloadToken. The dialogs those screens
 * raise reach env.ResultRunner, which the constructor points at the answers table that each test
 * fills through On. Where a step needs WPF, the test calls the document model's AddLine, Post,
 * Unpost or DeleteDocument inside env.Session. Held and Reserved then read the lot's free and
 * reserved quantities and the document's visible reserve back from the database, so every
 * assertion sees committed state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Caliburn.Micro;
using DrateMex.Net.Client;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Inventory;
using NHibernate.Linq;
using Xunit;
using App = DrateMex.Net.Client.Models.App;

namespace DrateMex.Net.Tests
{
	// The stock documents through their screens (list creates, editor adds a lot, dialogs answered as the user does)
	// where these run without WPF; else through the models the screens call: post, then unpost or delete.
	[Collection("Database")]
	public class StockDocumentTests
	{
		/// <summary>
		/// xUnit builds a new instance of the class for each test, so each test calls FreshConfig
		/// and InitDatabase once for itself.
		/// </summary>
		private readonly Client.Config.Config config = TestDatabase.FreshConfig();
		private readonly Env env;
		private readonly Address address = new Address { Name = "Аптека на Ленина" };
		private readonly App app = new App { Id = 12 };
		/// <summary>
		/// Each name is wrapped in a Permission, giving the login write rights for write-offs,
		/// returns, displacements, reassessments and waybills.
		/// </summary>
		private readonly Login login = new Login { Id = 3, Name = "Иванова", Permissions = new[] { "WriteoffDocWrite", "ReturnToSupplierWrite",
			"DisplacementDocWrite", "ReassessmentDocWrite", "WaybillWrite" }.Select(x => new Permission(x)).ToList() };
		private readonly ShellViewModel shell;
		// The user's answer to each dialog the screens open, by the dialog's type.
		private readonly Dictionary<Type, Func<object, Task>> answers = new Dictionary<Type, Func<object, Task>>();

		public StockDocumentTests()
		{
			// RootDir is replaced by the absolute path of a docs subfolder, created if absent,
			// before InitDatabase receives the config.
			config.RootDir = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(config.RootDir, "docs")).FullName;
			Program.ConfigureLogging(config);
			// Every session, query, screen and result runner below goes through this Env.
			env = AppBootstrapper.InitDatabase(config);
			// Login and app are set on env before the shell and screens are built from it.
			login.ActiveApp = app;
			env.Login.Value = login;
			env.App.Value = app;
			// The address is saved up front so the lots and documents of every test can point at
			// it; Wait blocks because a constructor cannot await.
			env.Session(s => s.Save(address)).Wait();
			shell = new ShellViewModel(env);
			// Every result is cast to DialogResult. A model that is a SlimScreen is first
			// activated and loaded through Open, then the answer registered for its exact runtime
			// type runs. A type with no registered answer makes the dictionary throw
			// KeyNotFoundException.
			env.ResultRunner = async result => {
				var dialog = ((DialogResult)result).Model is SlimScreen screen ? await Open(screen) : ((DialogResult)result).Model;
				await answers[dialog.GetType()](dialog);
				// Throwing here ends Run's loop and the awaiting caller, as a cancelled dialog
				// ends a Caliburn coroutine.
				if ((dialog as ICancelable)?.WasCancelled == true)
					throw new OperationCanceledException();
			};
		}

		/// <summary>
		/// A later call for the same type replaces the earlier answer, which lets a test change how
		/// a dialog is answered between steps.
		/// </summary>
		private void On<T>(Func<T, Task> answer) => answers[typeof(T)] = x => answer((T)x);

		// The editors add a lot picked in the stock search (StockSearchTests) or scanned through Add(stock): the lot is
		// handed to Add(stock) and the quantity dialog answered as the user does.
		private void Quantity(decimal quantity) => On<EditStock>(x => {
			// The lambda captures quantity, so each Quantity call replaces the answer with its own
			// amount.
			x.Stock.Value.Quantity = quantity;
			return x.OK();
		});

		// Activates the screen as its conductor does and waits for its load (its first reload follows it).
		private static async Task<T> Open<T>(T screen) where T : SlimScreen
		{
			// The subscription is made before Activate so the first reload cannot be missed; after
			// 30 seconds it fails with a TimeoutException instead of hanging the test.
			var loaded = screen.DbReloadToken.FirstAsync().Timeout(TimeSpan.FromSeconds(30)).ToTask();
			((IActivate)screen).Activate();
			await loaded;
			return screen;
		}

		/// <summary>
		/// Waits for the first non-null value and throws TimeoutException after 30 seconds if none
		/// arrives.
		/// </summary>
		private static Task<T> Loaded<T>(NotifyValue<T> value) => value.Where(x => x != null).FirstAsync().Timeout(TimeSpan.FromSeconds(30)).ToTask();

		// The editor the list opened in the shell.
		private Task<T> Editor<T>() where T : SlimScreen => Open((T)shell.ActiveItem);

		// A coroutine of a screen, its results run as Caliburn runs them, the dialogs answered.
		private async Task Run(IEnumerable<IResult> coroutine)
		{
			// The coroutine is enumerated lazily, so each result is run and awaited before the
			// next is produced, and code after a dialog sees its answer.
			foreach (var result in coroutine)
				await env.ResultRunner(result);
		}

		private Stock NewStock(decimal quantity)
		{
			// A lot of the given quantity at the constructor's address, none reserved.
			var stock = new Stock { Address = address, Product = "Аспирин", Quantity = quantity, SupplierCost = 110, RetailCost = 150, Nds = 10 };
			// Saved at once so the lot has an Id for Load and Held.
			env.Session(s => s.Save(stock)).Wait();
			return stock;
		}

		// The lot as a screen reloads it before adding a line.
		private Stock Load(Stock stock) => env.Session(s => s.Query<Stock>().Fetch(x => x.Address).First(x => x.Id == stock.Id)).Result;

		private (decimal free, decimal reserved) Held(Stock stock)
		{
			// The lot is read anew, so changes made in other sessions show. For example, 3 added
			// from a lot of 10 gives (7, 3).
			var read = Load(stock);
			return (read.Quantity, read.ReservedQuantity);
		}

		// What the reserve records of a document still hold.
		private decimal Reserved(BaseDoc doc)
			=> env.Query(s => s.Query<StockReserve>().Where(x => x.DocId == doc.Id && !x.Hidden).Sum(x => (decimal?)x.Quantity) ?? 0).Result;

		private T Create<T>(T doc) where T : BaseDoc
		{
			// Wait blocks until the document is written, so the caller can use its Id.
			env.Execute(s => doc.Create(s, app, login, true)).Wait();
			return doc;
		}

		// Writes a new line with its stock move as the editors do.
		private Task SaveLine(BaseDoc doc, BaseLine line, Stock stock, params object[] records)
			=> env.Session(s => {
				s.Save(line);
				// An argument that is an object array is saved element by element, and nulls are
				// dropped, so AddLine results can be passed as they come.
				foreach (var record in records.SelectMany(x => x as object[] ?? new[] { x }).Where(x => x != null))
					s.Save(record);
				// Stock and doc are updated last so the quantity and total changes AddLine made in
				// memory are written too.
				s.Update(stock);
				s.Update(doc);
			});

		// Deletes an unposted document as the old-documents processing does.
		private async Task Delete(BaseDoc doc)
		{
			await using (var s = await env.SessionAsync()) {
				// The document is reloaded by its type and id in this session before
				// DeleteDocument gets it.
				var loaded = await BaseDoc.GetDocument(s, doc.GetDocType(), doc.Id);
				await BaseDoc.DeleteDocument(loaded, s, config, login, env.Settings.Value);
				// Nothing persists without this Commit.
				await s.Commit();
			}
		}

		[Fact]
		public async Task Return_to_supplier_spends_its_reserve_on_post_and_delete_gives_it_back()
		{
			var stock = NewStock(10);
			var supplier = new Supplier("Протек");
			await env.Session(s => s.Save(supplier));
			// The create dialog takes the saved supplier and the first schema it offers.
			On<CreateReturnToSupplier>(x => {
				x.CurrentSupplier.Value = supplier;
				x.CurrentShema.Value = x.Shemas.Value[0];
				return x.OK();
			});
			// After the dialog is answered the list puts the new editor in the shell, where Editor
			// picks it up.
			await (await Open(new ReturnToSuppliers())).Create();
			var editor = await Editor<EditReturnToSupplierDoc>();
			var doc = editor.Doc.Value;
			Assert.Equal(("Протек", 415), (doc.SupplierName, doc.NumberShemaReturn));
			Quantity(3);
			// The lot is reloaded and the quantity dialog answered with 3: of 10, 7 stay free and
			// 3 are reserved.
			await editor.Add(Load(stock));
			Assert.Equal((7m, 3m), Held(stock));

			// EditReturnToSupplierDoc.Post asks the supplier's date in FillSupplierPostDateForReturnDoc (a Visibility
			// field) and confirms (SlimScreen.Confirm: MessageBoxButton): the model posts.
			await env.Session(s => s.Load<ReturnDoc>(doc.Id).Post(s, DateTime.Today));
			// Posting spends the reserve: free stays 7, reserved drops to 0, and the document's
			// reserve records no longer count.
			Assert.Equal((7m, 0m), Held(stock));
			Assert.Equal(0, Reserved(doc));
			// A second post of the same document is refused with EndUserException.
			await Assert.ThrowsAsync<EndUserException>(() => env.Session(s => s.Load<ReturnDoc>(doc.Id).Post(s, DateTime.Today)));

			var other = Create(new ReturnDoc(address, app, login));
			// The lot is reloaded so its in-memory quantities match the database after the post.
			stock = Load(stock);
			// 8 exceeds the 7 free and is refused in the model before anything is saved.
			Assert.Throws<EndUserException>(() => other.AddLine(stock, 8));
			editor = await Open(new EditReturnToSupplierDoc(other.Id));
			Quantity(5);
			await editor.Add(stock);
			// 5 of the 7 free are reserved, leaving 2.
			Assert.Equal((2m, 5m), Held(stock));
			editor.CurrentLine.Value = editor.Lines.Single();
			// Deleting the only line gives its 5 back: (7, 0), and no reserve remains for the
			// document.
			await editor.Delete();
			Assert.Equal((7m, 0m), Held(stock));
			Assert.Equal(0, Reserved(other));
			// The second return document created gets sequence number 2 at the end of its number.
			Assert.EndsWith("-00000002", other.NumberDoc);
		}

		[Fact]
		public async Task Old_unposted_documents_are_found_by_their_cutoff_left_on_cancel_and_posted()
		{
			var stock = NewStock(10);
			// Both are returns; only the older one holds a line, 3 of the lot's 10.
			var old = Create(new ReturnDoc(address, app, login));
			var recent = Create(new ReturnDoc(address, app, login));
			var (line, log, reserve) = old.AddLine(stock, 3);
			old.Date = DateTime.Today.AddDays(-10);
			recent.Date = DateTime.Today.AddDays(-5);
			await SaveLine(old, line, stock, log, reserve);
			// The recent document has no lines, so only its new date needs writing.
			await env.Session(s => s.Update(recent));

			// The main screen finds them by the local settings' cutoffs (3 days, returns 9) and asks in ProcessedOldDoc:
			// Отмена leaves them, then Провести posts the old one only.
			var found = new List<string>();
			// First answer: the dialog is closed without posting, so the old document keeps its
			// reserve.
			On<ProcessedOldDoc>(x => {
				found.Add(x.Text);
				x.TryClose();
				return Task.CompletedTask;
			});
			await Open(new Main());
			// Still (7, 3) after the first opening.
			Assert.Equal((7m, 3m), Held(stock));
			On<ProcessedOldDoc>(x => {
				found.Add(x.Text);
				// Second answer: SpendDocument posts the offered document.
				x.SpendDocument();
				return Task.CompletedTask;
			});
			await Open(new Main());
			// Distinct().Single() fails unless every dialog over both openings showed the same
			// text, the old document's, so the recent one was never offered.
			Assert.Equal($"{old.DisplayName} {old}", found.Distinct().Single());
			Assert.Equal((7m, 0m), Held(stock));
			Assert.Equal(0, Reserved(old));
		}

		[Fact]
		public async Task Writeoff_posts_the_quantity_the_marking_scan_allows_and_delete_gives_the_reserve_back()
		{
			var stock = NewStock(10);
			var list = await Open(new WriteoffDocs());
			// The create dialog is accepted as it stands.
			On<CreateWriteoffDoc>(x => x.OK());
			// This list's Create is a coroutine, so its results are run through Run.
			await Run(list.Create());
			var editor = await Editor<EditWriteoffDoc>();
			Quantity(3);
			await editor.Add(Load(stock));
			Assert.Equal((7m, 3m), Held(stock));
			var doc = editor.Doc.Value;

			// Posting asks for confirmation (SlimScreen.Confirm: MessageBoxButton), so the model posts as the list does.
			await env.Session(s => {
				var loaded = s.Load<WriteoffDoc>(doc.Id);
				// Only 2 of the 3 reserved are posted: the remaining unit goes back to free, 7 + 1
				// = 8.
				loaded.PostWithNewQuantities(s, login, new Dictionary<BaseLine, uint> { { loaded.Lines[0], 2 } });
			});
			Assert.Equal((8m, 0m), Held(stock));

			await Run(list.Create());
			editor = await Editor<EditWriteoffDoc>();
			Quantity(8);
			await editor.Add(Load(stock));
			// All 8 free units are reserved, leaving none free.
			Assert.Equal((0m, 8m), Held(stock));
			// Deleting the unposted document returns the 8 to free.
			await Delete(editor.Doc.Value);
			Assert.Equal((8m, 0m), Held(stock));
		}

		[Fact]
		public async Task Displacement_sends_the_reserved_goods_and_delete_gives_them_back()
		{
			var stock = NewStock(10);
			var list = await Open(new DisplacementDocs());
			On<CreateDisplacementDoc>(x => {
				// The destination is set to the source address itself.
				x.Doc.DstAddress = address;
				x.OK();
				return Task.CompletedTask;
			});
			await list.Create();
			// The editor adds lines through the stock search (EditDisplacementDoc.Add(), StockSearchTests): here the
			// model adds the line as the editor does.
			var doc = await Loaded((await Editor<EditDisplacementDoc>()).Doc);
			var (line, log, reserve) = doc.AddLine(stock, 4);
			await SaveLine(doc, line, stock, log, reserve);

			// DisplacementDocs.Post confirms (SlimScreen.Confirm: MessageBoxButton): the model posts as it does.
			await DisplacementDoc.Post(new[] { doc }, config, login, null);
			Assert.Equal((6m, 0m), Held(stock));
			// The status is read back from a new session, not from the in-memory document.
			Assert.Equal(DisplacementDocStatus.Posted, env.Query(s => s.Get<DisplacementDoc>(doc.Id).Status).Result);

			await list.Create();
			var other = await Loaded((await Editor<EditDisplacementDoc>()).Doc);
			stock = Load(stock);
			(line, log, reserve) = other.AddLine(stock, 6);
			await SaveLine(other, line, stock, log, reserve);
			await Delete(other);
			Assert.Equal((6m, 0m), Held(stock));
		}

		[Fact]
		public async Task Displacement_between_two_addresses_of_the_copy_is_received_there_or_unposted_back_into_reserve()
		{
			var dst = new Address { Name = "Аптека на Мира", Available = true };
			// The constructor's address is already saved, so its change is written with Update
			// while the destination is new.
			address.Available = true;
			await env.Session(s => {
				s.Update(address);
				s.Save(dst);
			});
			var stock = NewStock(10);
			var list = await Open(new DisplacementDocs());
			On<CreateDisplacementDoc>(x => {
				x.Doc.Address = address;
				x.Doc.DstAddress = dst;
				x.OK();
				return Task.CompletedTask;
			});
			await list.Create();
			var editor = await Editor<EditDisplacementDoc>();
			var doc = await Loaded(editor.Doc);
			var (line, log, reserve) = doc.AddLine(stock, 4);
			await SaveLine(doc, line, stock, log, reserve);
			await DisplacementDoc.Post(new[] { doc }, config, login, null);

			// Receiving the posted document creates a lot at the destination with the 4 sent and
			// closes the document with a close date.
			await editor.Receive();
			Assert.Equal((DisplacementDocStatus.Received, true), (editor.Doc.Value.Status, editor.Doc.Value.CloseDate != null));
			var received = env.Query(s => s.Query<Stock>().Single(x => x.Address == dst)).Result;
			Assert.Equal((4m, "Аспирин"), (received.Quantity, received.Product));
			Assert.Equal((6m, 0m), Held(stock));
			// A received document cannot be unposted.
			await Assert.ThrowsAsync<EndUserException>(() => editor.Unpost());

			await list.Create();
			editor = await Editor<EditDisplacementDoc>();
			var other = await Loaded(editor.Doc);
			stock = Load(stock);
			(line, log, reserve) = other.AddLine(stock, 5);
			await SaveLine(other, line, stock, log, reserve);
			await DisplacementDoc.Post(new[] { other }, config, login, null);
			// The second document sends 5 of the 6 left: (1, 0).
			Assert.Equal((1m, 0m), Held(stock));

			// Unposting puts the 5 back into this document's reserve rather than into free stock,
			// and the status returns to New.
			await editor.Unpost();
			Assert.Equal((1m, 5m), Held(stock));
			Assert.Equal(5m, Reserved(other));
			Assert.Equal(DisplacementDocStatus.New, editor.Doc.Value.Status);
		}

		[Fact]
		public async Task Shipping_unpost_puts_the_goods_back_into_reserve_of_a_new_open_copy()
		{
			var stock = NewStock(10);
			// The model path: CreateShippingDoc asks the server (GQLClient), the lists' Post and Unpost confirm
			// (SlimScreen.Confirm: MessageBoxButton).
			var doc = new ShippingDoc(address, app, login);
			// The document is created locally instead of through the server.
			await env.Session(s => doc.CreateInsideClient(s, app, login));
			// A line of 3 units at 140 each gives the amount 140 x 3 = 420 asserted below; logs
			// and reserves are passed on to SaveLine as they come.
			var (line, logs, reserves) = doc.AddLine(stock, 140, 3);
			await SaveLine(doc, line, stock, logs, reserves);
			Assert.Equal(420m, doc.Amount);

			await env.Session(s => s.Load<ShippingDoc>(doc.Id).Post(s, login));
			Assert.Equal((7m, 0m), Held(stock));

			// Unpost returns a new, unposted copy with its own Id; the 3 go into the copy's
			// reserve and the posted original is hidden.
			var copyId = await env.Session(s => s.Load<ShippingDoc>(doc.Id).Unpost(s, app, login).Id);
			Assert.Equal((7m, 3m), Held(stock));
			var copy = env.Query(s => s.Query<ShippingDoc>().Fetch(x => x.Address).First(x => x.Id == copyId)).Result;
			Assert.True(copy.IsNotPosted);
			Assert.Equal(3m, Reserved(copy));
			Assert.True(env.Query(s => s.Get<ShippingDoc>(doc.Id).Hidden).Result);
		}

		[Fact]
		public async Task Quarantine_moves_goods_to_a_quarantine_lot_and_unpost_brings_them_back()
		{
			var stock = NewStock(10);
			// The model path: the editor's constructor builds its print menu of WPF MenuItems (EditQuarantineDoc()).
			var doc = Create(new QuarantineDoc(address, app, login));
			var (line, log, reserve) = doc.AddLine(stock, 3, "");
			await SaveLine(doc, line, stock, log, reserve);

			// Posting moves the 3 out of the lot into a separate lot with Quarantine status.
			await env.Session(s => s.Load<QuarantineDoc>(doc.Id).Post(s));
			Assert.Equal((7m, 0m), Held(stock));
			var quarantined = env.Query(s => s.Query<Stock>().Single(x => x.Status == StockStatus.Quarantine)).Result;
			Assert.Equal(3m, quarantined.Quantity);

			// Unposting puts the 3 back into the original lot's reserve and leaves the quarantine
			// lot with nothing free or reserved.
			await env.Session(s => s.Load<QuarantineDoc>(doc.Id).Unpost(s, app, login));
			Assert.Equal((7m, 3m), Held(stock));
			Assert.Equal((0m, 0m), Held(quarantined));
		}

		[Fact]
		public async Task Reassessment_moves_the_lot_to_a_new_one_at_the_new_price_and_delete_gives_it_back()
		{
			var stock = NewStock(10);
			On<CreateReassessmentDoc>(x => x.OK());
			await (await Open(new ReassessmentDocs())).Create();
			var editor = await Editor<EditReassessmentDoc>();
			var doc = editor.Doc.Value;
			var price = "120";
			// The answer reads price when it runs, so assigning price later changes the new retail
			// cost without registering again.
			On<EditStock>(x => {
				x.RetailCost.Value = price;
				return x.OK();
			});
			await editor.Add(Load(stock));
			// Adding the lot to a reassessment reserves all of it, 10, without asking a quantity.
			Assert.Equal((0m, 10m), Held(stock));

			// EditReassessmentDoc.Post confirms (SlimScreen.Confirm: MessageBoxButton): the model posts.
			await env.Session(s => s.Load<ReassessmentDoc>(doc.Id).Post(s));
			Assert.Equal((0m, 0m), Held(stock));
			// After the post the new lot is the only one other than the original, and it holds all
			// 10 at the new retail cost.
			var repriced = env.Query(s => s.Query<Stock>().Single(x => x.Id != stock.Id)).Result;
			Assert.Equal((10m, 120m), (repriced.Quantity, repriced.RetailCost.Value));
			Assert.Equal(ActionType.Reassessment, env.Query(s => s.Query<StockAction>().Single(x => x.StockId == repriced.Id).ActionType).Result);

			var other = Create(new ReassessmentDoc(address, app, login));
			price = "130";
			await (await Open(new EditReassessmentDoc(other.Id))).Add(repriced);
			// The second reassessment reserves the whole repriced lot, and its delete gives the 10
			// back.
			Assert.Equal((0m, 10m), Held(repriced));
			await Delete(other);
			Assert.Equal((10m, 0m), Held(repriced));
		}

		[Fact]
		public async Task Minimum_residues_screen_lists_the_address_products_with_their_quantities()
		{
			var product = new Product("Аспирин");
			await env.Session(s => {
				// The catalog is saved before the product that refers to it.
				s.Save(product.Catalog);
				s.Save(product);
				s.Save(new MinimumResidue(address, product) { ThresholdQuantity = 2, OrderQuantity = 5 });
			});
			// Marketing is switched on in settings; the row asserted below still shows no
			// marketing promotion.
			await env.Session(s => s.Query<Settings>().First().ADRMarketing = true);
			shell.ShowMinimumResidues();
			var screen = (MinimumResidues)shell.ActiveItem;
			// Filled is subscribed before the screen opens so changes made during loading are
			// seen.
			var loaded = Filled(screen.Items);
			await Open(screen);
			await loaded;
			var item = screen.Items.Single();
			Assert.Equal(("Аспирин", address.Name, 2u, 5u, false), (item.Product, item.Address, item.ThresholdQuantity, item.OrderQuantity, item.IsMarketingPromotion));

			// The batch of the address: nothing on stock or ordered, so the optimal quantity is ordered.
			On<EditBatchLines>(async x => {
				await Filled(x.Items);
				x.OK();
			});
			await screen.SaveBatchLines();
			var line = env.Query(s => s.Query<BatchLine>().Single()).Result;
			// With nothing in stock or ordered, the order quantity of 5 set on the minimum residue
			// is ordered.
			Assert.Equal(("Аспирин", 5u), (line.ProductSynonym, line.Quantity));
		}

		// The list filled and left alone for a second: a screen may reload it more than once while it opens.
		private static Task Filled<T>(System.Collections.ObjectModel.Collection<T> items) => Observable.FromEventPattern(items, "CollectionChanged")
			.Select(_ => 0).StartWith(0).Throttle(TimeSpan.FromSeconds(1)).Where(_ => items.Count > 0).FirstAsync().Timeout(TimeSpan.FromSeconds(30)).ToTask();

		[Fact]
		public async Task Stocktaking_brings_surplus_in_takes_shortage_out_and_makes_lots_of_catalogue_lines()
		{
			var more = NewStock(10);
			var less = NewStock(5);
			var doc = new Inventory2Doc(address, app, login);
			await env.Session(s => doc.Create(s, app, login));
			// Counted 12 against 10 on hand is a surplus of 2 to bring in; 3 against 5 is a
			// shortage of 2 to take out.
			doc.Lines.Add(new Inventory2Line(doc, more, 12));
			doc.Lines.Add(new Inventory2Line(doc, less, 3));
			var product = new Product("Бинт");
			// A line with a product but no lot: 4 counted at a retail cost of 25, from which the
			// post makes a new available lot.
			doc.AddLine(product, product.Catalog, null, 4, new NotifyValue<decimal?>(25m));
			await env.Session(s => s.Update(doc));

			await env.Session(s => s.Load<Inventory2Doc>(doc.Id).Post(s, login));
			Assert.Equal((12m, 0m), Held(more));
			Assert.Equal((3m, 0m), Held(less));
			var found = env.Query(s => s.Query<Stock>().Single(x => x.Product == "Бинт")).Result;
			Assert.Equal((4m, 25m, StockStatus.Available), (found.Quantity, found.RetailCost.Value, found.Status));
		}

		[Fact]
		public async Task Surplus_document_adds_its_lines_to_their_lots()
		{
			var stock = NewStock(10);
			var doc = Create(new InventoryDoc(address, app, login));
			// Lines of a surplus document come from the server by the sync.
			var line = (InventoryLine)Activator.CreateInstance(typeof(InventoryLine), true);
			line.Doc = doc;
			line.Stock = stock;
			line.Quantity = 2;
			await env.Session(s => s.Save(line));

			await env.Session(s => s.Load<InventoryDoc>(doc.Id).Post(s));
			// The post adds the line's 2 to the lot: 10 + 2 = 12.
			Assert.Equal((12m, 0m), Held(stock));
		}

		[Fact]
		public async Task Unpacking_of_a_sold_pack_spends_the_pack_and_frees_the_units_at_the_rounded_price()
		{
			var pack = NewStock(5);
			pack.RetailCost = 103;
			// The cash box opens a pack with its units held for the check (Frontend.Unpack).
			var units = pack.Unpack(10, Rounding.To0_50, true);
			Assert.Equal(StockStatus.InTransit, units.Status);
			// A check line for 3 of the units taken from the pack.
			var line = new CheckLine(units, pack, 3) { Doc = new Check { Address = address } };

			await using (var s = await env.SessionAsync()) {
				await s.Save(units);
				// Creating the unpack document in the same session spends one pack and makes the
				// units available; nothing persists until the Commit.
				await line.CreateUnpackDoc(s, app, login, null);
				await s.Commit();
			}
			// The pack goes from 5 to 4.
			Assert.Equal((4m, 0m), Held(pack));
			var read = Load(units);
			Assert.Equal((10m, 10.5m, StockStatus.Available), (read.Quantity, read.RetailCost.Value, read.Status));
		}

		[Fact]
		public async Task Waybill_priced_by_the_markup_of_its_band_and_rounded_moves_and_posts_into_stock()
		{
			await env.Session(s => {
				var settings = s.Query<Settings>().First();
				settings.Rounding = Rounding.To0_50;
				// Two markup bands: 30 % up to 100 and 25 % from 100 up; each is saved and added
				// to the settings' list.
				foreach (var (begin, end, markup) in new[] { (0m, 100m, 30m), (100m, 1000000m, 25m) }) {
					var config = new MarkupConfig { Address = address, Type = MarkupType.Over, Begin = begin, End = end, Markup = markup, Settings = settings };
					s.Save(config);
					settings.Markups.Add(config);
				}
			});
			var product = new Product("Аспирин");
			var other = new Address { Name = "Аптека на Мира" };
			var waybill = new Waybill { Address = address, AddressName = address.Name, DocumentDate = DateTime.Today, IsCreatedByUser = true, ProviderDocumentId = "4711" };
			waybill.Lines.Add(new WaybillLine { Waybill = waybill, Product = "Аспирин", Catalog = product.Catalog, ProductGuidId = product.GuidId,
				Quantity = 5, SupplierCost = 111.10m, SupplierCostWithoutNds = 101m, Nds = 10 });
			await env.Session(s => {
				s.Save(product.Catalog);
				s.Save(product);
				s.Save(other);
				s.Save(waybill);
				s.Save(waybill.Lines[0]);
			});

			// The command prices the waybill before the list opens it; the using block disposes
			// the command after it runs.
			using (var command = new CalculateRetailCostWaybillCommand(new[] { waybill.Id }) { Config = config })
				command.Execute();
			// Opened from the list, a line's quantity changed in its editor, moved to an address without markups (the price
			// stays), posted.
			var list = await Open(new WaybillsViewModel());
			// The list's waybills are awaited first, then the only one is made current before
			// entering it.
			list.CurrentWaybill.Value = (await Loaded(list.Waybills)).Single();
			list.EnterWaybill();
			var editor = await Editor<WaybillDetails2>();
			editor.CurrentWaybillLine.Value = editor.Waybill.Value.Lines.Single();
			On<Client.ViewModels.Waybills.EditWaybillLine>(x => {
				// The line's quantity is changed from 5 to 4 in its editor.
				x.Item.Value.Quantity = 4;
				return x.OK();
			});
			await editor.EnterLine();
			On<Client.ViewModels.Waybills.WaybillMoveDialog>(x => {
				// The move dialog must offer exactly one destination, and the assertion below
				// shows it is the other address.
				x.DstAddress.Value = x.DstAddresses.Single();
				x.OK();
				return Task.CompletedTask;
			});
			await editor.Move();
			await editor.Post();

			// 111.10 + 101 * 25% * 1.10 = 138.875, rounded to 50 kopecks.
			var stock = env.Query(s => s.Query<Stock>().Single(x => x.WaybillId == waybill.Id)).Result;
			// The lot arrives at the other address with the 4 units and keeps the 25 % markup and
			// its price after the move.
			Assert.Equal((4m, 139m, 25m, StockStatus.Available, other.Id), (stock.Quantity, stock.RetailCost.Value, stock.RetailMarkup.Value, stock.Status, stock.Address.Id));
			Assert.Equal("4711", stock.WaybillNumber);
			Assert.Equal(WaybillStatus.Closed, env.Query(s => s.Get<Waybill>(waybill.Id).Status).Result);
		}

		// The stock list's totals row adds up the lots it shows.
		[Fact]
		public async Task Stock_list_totals_its_lots()
		{
			NewStock(10);
			var reserved = NewStock(5);
			// 2 of the second lot's 5 are marked reserved before the list opens.
			reserved.ReservedQuantity = 2;
			await env.Session(s => s.Update(reserved));
			var total = (await Loaded((await Open(new Stocks())).ItemsTotal)).Single();
			// The total row adds the quantities, 10 + 5 = 15, shown as text, and the reserved 2.
			Assert.Equal(("Итого:", "15", 2m), (total.Product, total.DisplayedQuantity, total.ReservedQuantity));
		}

		[Fact]
		public async Task Waybill_confirms_a_scanned_code_after_another_line_got_all_its_codes_on_the_marking_screen()
		{
			var waybill = new Waybill { Address = address, AddressName = address.Name, DocumentDate = DateTime.Today, ProviderDocumentId = "4712" };
			// Each line's barcode is its GTIN without the first digit.
			foreach (var (product, gtin) in new[] { ("Аспирин", "04601234567893"), ("Бинт", "04607000000019") })
				waybill.Lines.Add(new WaybillLine { Waybill = waybill, Product = product, Gtin = gtin, Barcode = gtin.Substring(1), KatMark = 1, Quantity = 1 });
			// The first line's code was confirmed on the marking screen, which leaves the line itself unconfirmed.
			await env.Session(s => {
				s.Save(waybill);
				foreach (var line in waybill.Lines)
					s.Save(line);
				// A ready code for the first line, confirmed and saved in the same session as the
				// waybill.
				var done = new SgtinAction("04601234567893SERIAL0000001", waybill.Lines[0]) { Status = SgtinActionStatus.Ready };
				done.Confirm();
				s.Save(done);
			});
			var list = await Open(new WaybillsViewModel());
			list.CurrentWaybill.Value = (await Loaded(list.Waybills)).Single();
			list.EnterWaybill();
			var editor = await Editor<WaybillDetails2>();
			// HandleBarcode is non-public, so it is reached through reflection and its returned
			// Task awaited.
			var scan = typeof(WaybillDetails2).GetMethod("HandleBarcode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
			await (Task)scan.Invoke(editor, new object[] { "04607000000019SERIAL0000001" });
			// The scanned code belongs to the second line, which is found confirmed in the
			// database.
			Assert.True(env.Query(s => s.Query<WaybillLine>().Single(x => x.Product == "Бинт").Confirmed).Result);
		}

		[Fact]
		public async Task Manual_waybill_takes_a_scanned_product_once_confirms_the_second_scan_and_posts()
		{
			var product = new Product("Аспирин");
			var producer = new Producer("Байер");
			await env.Session(s => {
				s.Save(product.Catalog);
				s.Save(product);
				s.Save(producer);
				// The barcode maps to the product and producer that the scan resolves.
				s.Save(new BarcodeProducts { Product = product, Producer = producer, Barcode = "4601234567890" });
				s.Save(new Supplier("Протек"));
			});
			On<CreateWaybill>(x => {
				(x.Waybill.ProviderDocumentId, x.CurrentSupplier.Value) = ("17", x.Suppliers.Value.Single());
				return x.OK();
			});
			await (await Open(new WaybillsViewModel())).Create();
			var editor = await Editor<WaybillDetails2>();
			On<Client.ViewModels.Waybills.AddWaybillLineFromCatalog>(x => {
				(x.Quantity.Value, x.SupplierCost.Value, x.RetailCost.Value) = (2, 100, 130);
				return x.OK();
			});
			// The scanner's BarcodeScanned runs HandleBarcode and shows its errors: its task is awaited here.
			var scan = typeof(WaybillDetails2).GetMethod("HandleBarcode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
			// The same barcode is scanned twice.
			for (var i = 0; i < 2; i++)
				await (Task)scan.Invoke(editor, new object[] { "4601234567890" });
			var line = env.Query(s => s.Query<WaybillLine>().Single()).Result;
			// The two scans leave a single line, with a confirmed quantity of 2 and marked
			// confirmed.
			Assert.Equal(("Аспирин", 2u, true), (line.Product, line.ConfirmedQuantity, line.Confirmed));

			await editor.Post();
			var stock = env.Query(s => s.Query<Stock>().Single()).Result;
			// The posted lot takes the line's quantity, retail cost and barcode.
			Assert.Equal((2m, 130m, "4601234567890"), (stock.Quantity, stock.RetailCost.Value, stock.Barcode));
		}
	}
}
