/*
 * Runs the stock reports headless, calling each report's own LoadData, Build or GetData against
 * lots written by Lot and checks closed through the Till frontend. Ticked gives each report the
 * two addresses with only the first switched on, so rows from the second address show whether the
 * address filter works. The expected rows are written out with the arithmetic behind them. Product
 * movement first starts a local server and syncs the lots and sales to it, and the bookkeeping
 * export writes spreadsheets to a temporary folder and reads them back.
 */
extern alias server;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.Tools;
using DrateMex.Contract;
using DrateMex.Net.Client;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels;
using DrateMex.Net.Client.ViewModels.Inventory;
using Xunit;
using App = DrateMex.Net.Client.Models.App;
using Server = server::DrateMex.Server.Server;

namespace DrateMex.Net.Tests
{
	// The stock reports through their screens' own queries, on lots, checks and documents made by the program's models.
	[Collection("Database")]
	public class StockReportTests
	{
		/// <summary>
		/// A new instance per test, so each test gets its own database.
		/// </summary>
		private readonly Env env = AppBootstrapper.InitDatabase(TestDatabase.FreshConfig());
		/// <summary>
		/// Its code appears in front of the name in the unsold goods report, as "01 Аптека 1".
		/// </summary>
		private readonly Address address = new Address { Name = "Аптека 1", PharmCode = "01" };
		private readonly Address other = new Address { Name = "Аптека 2" };
		private readonly App app = new App { Id = 12 };
		private readonly Login login = new Login { Id = 3, Name = "Иванова" };
		/// <summary>
		/// Lots of the same product name share one product id, so reports group them, while each
		/// lot gets its own catalog id.
		/// </summary>
		private readonly Dictionary<string, Guid> products = new Dictionary<string, Guid>();
		/// <summary>
		/// Read once when the class is first used, so every test of a run compares against the same
		/// day.
		/// </summary>
		private static readonly DateTime Today = DateTime.Today;
		private readonly Frontend till;

		public StockReportTests()
		{
			login.ActiveApp = app;
			till = Till.Open(env, app, login);
			// Both addresses are saved so lots and checks can refer to them.
			env.Session(s => { s.Save(address); s.Save(other); }).Wait();
		}

		// The screen's address list with only the first address ticked.
		private List<Selectable<Address>> Ticked() => new List<Selectable<Address>> { new Selectable<Address>(address), new Selectable<Address>(other) { IsSelected = false } };

		private Stock Lot(string product, decimal quantity, decimal retailCost, Action<Stock> set = null)
		{
			if (!products.ContainsKey(product))
				products[product] = Guid.NewGuid();
			// The supplier cost is half the retail cost, and the document date is today unless set
			// changes it.
			var stock = new Stock { Address = address, Product = product, ProductGuidId = products[product], CatalogGuidId = Guid.NewGuid(),
				Status = StockStatus.Available, Quantity = quantity, RetailCost = retailCost, SupplierCost = retailCost / 2, DocumentDate = Today };
			// set runs before the save, so its changes are written.
			set?.Invoke(stock);
			env.Session(s => s.Save(stock)).Wait();
			return stock;
		}

		/// <summary>
		/// Forwards to the till with null as its third argument.
		/// </summary>
		private void Close(DateTime at, CheckType type, params (Stock stock, uint quantity)[] lines) => till.Close(at, type, null, lines);

		[Fact]
		public void Unsold_goods_are_the_lots_received_before_the_days_with_the_last_receipt_and_group()
		{
			// Two lots of one product: the 40-day-old one is unsold, and the one received 10 days
			// ago becomes the last receipt.
			var analgin = Lot("Анальгин", 3, 100, x => { x.DocumentDate = Today.AddDays(-40); x.ProducerId = 5; x.WaybillNumber = "W1"; });
			Lot("Анальгин", 2, 110, x => { x.DocumentDate = Today.AddDays(-10); x.ProducerId = 5; x.WaybillNumber = "W2"; });
			var catalog = new Catalog("Вата 100г");
			var cotton = new Product(catalog);
			// The lot's product id is set to this product's so the lot can be matched through its
			// catalog to a group.
			products["Вата"] = cotton.GuidId;
			Lot("Вата", 5, 20.5m, x => { x.DocumentDate = Today.AddDays(-45); x.WaybillNumber = "W3"; x.ControlBatch = true; });
			// A lot with nothing left is not listed.
			Lot("Бинт", 0, 30, x => x.DocumentDate = Today.AddDays(-60));
			// A lot at the unticked address is not listed.
			Lot("Йод", 1, 40, x => { x.DocumentDate = Today.AddDays(-50); x.Address = other; });
			env.Session(s => {
				s.Save(catalog);
				s.Save(cotton);
				var (pain, dressing) = (new ProductGroup { Name = "Обезболивающие" }, new ProductGroup { Name = "Перевязка" });
				s.Save(pain);
				s.Save(dressing);
				// The product is in one group for producer 5 and another for producer 6; the lot's
				// producer is 5, so its group is the first.
				s.Save(new ProductGroupItem { Group = pain, ProductId = analgin.ProductGuidId, ProducerId = 5 });
				s.Save(new ProductGroupItem { Group = dressing, ProductId = analgin.ProductGuidId, ProducerId = 6 });
				// The cotton lot joins its group by catalog rather than by product.
				s.Save(new ProductGroupItem { Group = dressing, CatalogId = catalog.GuidId });
			}).Wait();
			var report = new UnsoldGoodsReport();
			report.Addresses2.Value = Ticked();

			var rows = env.Query(report.LoadData).Result.OrderBy(x => x.Product).ToList();

			// Older than 30 days with rest: Анальгин 3 x 100 (last in 2 x 110 = 220 on day -10), Вата 5 x 20.50 = 102.50.
			Assert.Equal(new[] {
				("01 Аптека 1", "Анальгин", 3m, 300m, 2m, 220m, Today.AddDays(-10), "W2", "Обезболивающие"),
				("01 Аптека 1", "Вата", 5m, 102.50m, 5m, 102.50m, Today.AddDays(-45), "W3", "Перевязка"),
			}, rows.Select(x => (x.AddressName, x.Product, x.RestQuantity, x.RestRetailSum, x.LastInQuantity.Value, x.LastInRetailSum.Value, x.LastInDate.Value, x.LastInWaybillNumberDoc, x.GroupName)));
			// Total: 3 + 5, 300 + 102.50.
			var total = UnsoldGoodsLine.MakeTotal(rows).Single();
			Assert.Equal((8m, 402.50m), (total.RestQuantity, total.RestRetailSum));

			// The lower-case search text matches only the cotton lot's group name.
			report.SearchBehavior.SearchText.Value = "перевяз";
			report.SearchBehavior.Search();
			Assert.Equal(new[] { "Вата" }, env.Query(report.LoadData).Result.Select(x => x.Product));
			report.SearchBehavior.SearchText.Value = "";
			report.SearchBehavior.Search();
			// With the search cleared, the control-batch filter keeps only the lot marked
			// ControlBatch.
			report.ControlBatch.Value = true;
			Assert.Equal(new[] { "Вата" }, env.Query(report.LoadData).Result.Select(x => x.Product));
			report.Addresses2.Value[0].IsSelected = false;
			// With no address ticked, nothing is returned.
			Assert.Empty(env.Query(report.LoadData).Result);
		}
		[Fact]
		public void ABC_classes_products_by_their_running_share_of_net_sales()
		{
			var (analgin, bandage, cotton, iodine, green) = (Lot("Анальгин", 10, 100), Lot("Бинт", 10, 50), Lot("Вата", 10, 20), Lot("Йод", 10, 25), Lot("Зеленка", 10, 10));
			var now = DateTime.Now;
			Close(now, CheckType.SaleBuyer, (analgin, 6), (bandage, 6), (cotton, 5));
			Close(now, CheckType.SaleBuyer, (iodine, 2));
			Close(now, CheckType.CheckReturn, (bandage, 1), (green, 1));
			// This check lies before the period start (7 days back), so its sales are not counted.
			Close(now.AddDays(-10), CheckType.SaleBuyer, (green, 1), (analgin, 1));
			var report = new ABCReport();
			report.Begin.Value = Today.AddDays(-7);
			report.Addresses2.Value = Ticked();

			var rows = env.Query(report.LoadData).Result;

			// Net sales 600, 300 - 50, 100, 50 of 1000: shares 60, 25, 10, 5; running share before each 0, 60, 85, 95
			// gives A, A, B, C; Зеленка only returned (-10): C.
			Assert.Equal(new[] {
				("Анальгин", 6m, 600m, 60m, 60m, "A"), ("Бинт", 5m, 250m, 25m, 85m, "A"), ("Вата", 5m, 100m, 10m, 95m, "B"),
				("Йод", 2m, 50m, 5m, 100m, "C"), ("Зеленка", -1m, -10m, 0m, 0m, "C"),
			}, rows.Select(x => (x.Product, x.Quantity, x.Sum, x.Share, x.CumulativeShare, x.Category)));
		}

		[Fact]
		public void XYZ_classes_products_by_the_variation_of_their_monthly_net_sales()
		{
			var (analgin, bandage, cotton) = (Lot("Анальгин", 100, 10), Lot("Бинт", 100, 10), Lot("Вата", 100, 10));
			Close(new DateTime(2024, 1, 15), CheckType.SaleBuyer, (analgin, 10), (bandage, 10));
			Close(new DateTime(2024, 2, 10), CheckType.SaleBuyer, (analgin, 10), (bandage, 14), (cotton, 9));
			// A return late on the last day of the second month is counted in that month, taking 2
			// off the 14.
			Close(new DateTime(2024, 2, 29, 23, 0, 0), CheckType.CheckReturn, (bandage, 2));
			// A sale on the evening of the period's end day is inside the period.
			Close(new DateTime(2024, 3, 31, 20, 0, 0), CheckType.SaleBuyer, (analgin, 10), (bandage, 8));
			// Sales after End are not counted.
			Close(new DateTime(2024, 4, 1), CheckType.SaleBuyer, (analgin, 50));
			var report = new XYZReport();
			report.Begin.Value = new DateTime(2024, 1, 1);
			report.End.Value = new DateTime(2024, 3, 31);
			report.Addresses2.Value = Ticked();

			var rows = env.Query(report.LoadData).Result;

			// 3 months. Анальгин 10, 10, 10: deviation 0, X. Бинт 10, 14 - 2, 8: mean 10, deviation sqrt(8 / 3) = 1.63,
			// 16.33 %, Y. Вата 0, 9, 0: mean 3, deviation sqrt(18) = 4.24, 141.42 %, Z.
			Assert.Equal(new[] {
				("Анальгин", 30m, 10m, 0m, (decimal?)0m, "X"), ("Бинт", 30m, 10m, 1.63m, 16.33m, "Y"), ("Вата", 9m, 3m, 4.24m, 141.42m, "Z"),
			}, rows.Select(x => (x.Product, x.Quantity, x.AverageQuantity, x.Deviation, x.Variation, x.Category)));
		}

		[Fact]
		public void Shelf_life_lists_lots_on_hand_expiring_in_the_period_overdue_or_not_as_ticked()
		{
			Lot("Анальгин", 2, 10, x => x.Exp = Today.AddDays(-10));
			Lot("Бинт", 4, 10, x => x.Exp = Today.AddDays(30));
			Lot("Вата", 1, 10, x => x.Exp = Today.AddDays(200));
			// Expired before the period's start, a month back.
			Lot("Йод", 1, 10, x => x.Exp = Today.AddDays(-40));
			// Nothing on hand, so not listed.
			Lot("Зеленка", 0, 10, x => x.Exp = Today.AddDays(10));
			// At the unticked address.
			Lot("Аспирин", 1, 10, x => { x.Exp = Today.AddDays(20); x.Address = other; });
			// In quarantine rather than available.
			Lot("Пластырь", 1, 10, x => { x.Exp = Today.AddDays(20); x.Status = StockStatus.Quarantine; });
			var report = new ShelfLife();
			report.Addresses2.Value = Ticked();
			string[] Products() => env.Query(report.LoadData).Result.Select(x => $"{x.Product} {x.AddressName}").ToArray();

			// From a month ago to 6 months ahead: expired 10 days ago and due in 30 days; by expiry.
			Assert.Equal(new[] { "Анальгин Аптека 1", "Бинт Аптека 1" }, Products());
			// Switching off overdue keeps only the lot still in date.
			report.IsOverdue.Value = false;
			Assert.Equal(new[] { "Бинт Аптека 1" }, Products());
			report.IsOverdue.Value = true;
			// Switching off not-overdue keeps only the expired lot.
			report.IsNotOverdue.Value = false;
			Assert.Equal(new[] { "Анальгин Аптека 1" }, Products());
		}

		[Fact]
		public async Task Repacking_journal_lists_the_packs_opened_in_the_period()
		{
			async Task Open(string product, Address at, bool vital)
			{
				var pack = Lot(product, 5, 100, x => { x.Address = at; x.VitallyImportant = vital; });
				// With no rounding the unit price stays undivided in the report's retail column.
				var units = pack.Unpack(10, Rounding.None, true);
				// The cash box opens a pack for a check (Frontend.Unpack).
				var line = new CheckLine(units, pack, 3) { Doc = new Check { Address = at } };
				await using (var s = await env.SessionAsync()) {
					await s.Save(units);
					await line.CreateUnpackDoc(s, app, login, null);
					await s.Commit();
				}
			}
			await Open("Бинт", address, false);
			await Open("Анальгин", address, true);
			await Open("Вата", other, false);
			var report = new UnpackReport();
			report.Addresses2.Value = Ticked();
			// Each row prints the pack product, quantity and retail cost rounded to whole numbers.
			string[] Lines() => env.Query(report.Build).Result.Select(x => $"{x.Product} {x.Quantity:0} {x.RetailCost:0}").ToArray();

			// One pack of 100 each, in the order they were opened; the vital one only when asked for, the other
			// address's only when ticked, none opened after the period.
			Assert.Equal(new[] { "Бинт 1 100" }, Lines());
			report.VitallyImportantViewed.Value = true;
			Assert.Equal(new[] { "Бинт 1 100", "Анальгин 1 100" }, Lines());
			report.Addresses2.Value[1].IsSelected = true;
			// Ticking the second address adds its pack, giving three rows.
			Assert.Equal(3, Lines().Length);
			report.Begin.Value = Today.AddDays(1);
			// A period starting tomorrow excludes every pack opened today.
			Assert.Empty(Lines());
		}
		// The screen's start: its addresses, then its own Load (suppliers and producers).
		private class MovementReport : ProductMovementReport
		{
			/// <summary>
			/// Runs the address loading and then the report's own Load, in this order.
			/// </summary>
			public async Task Start()
			{
				await LoadAddresses();
				await Load();
			}
		}

		[Fact]
		public async Task Product_movement_shows_the_sales_the_sync_sent_to_the_company_server()
		{
			// The local server is stopped when the using block ends.
			using (var server = new Server(18479).Start()) {
				env.Config.BaseUrl = server.Url;
				var user = server.AddUser("anna", "secret", "Анна Петрова", homeAppId: app.Id);
				// The login is replaced by the server user's, with the same active app.
				env.Login.Value = new Login(new UserAttr { Id = user.Id, Identity = "anna", Name = user.Name, Password = "secret" }) { ActiveApp = app };
				app.IsStockEnabled = true;
				await env.Session(s => { s.Save(app); s.Save(env.Login.Value); });
				// Lots made here (as a stocktaking makes them) go to the server with the next sync.
				var analgin = Lot("Анальгин", 10, 100, x => { x.SupplierFullName = "Катрен"; x.IsNew = true; });
				var bandage = Lot("Бинт", 5, 50, x => { x.Address = other; x.SupplierFullName = "Протек"; x.IsNew = true; });
				Close(DateTime.Now.AddDays(-2), CheckType.SaleBuyer, (analgin, 3));
				Close(DateTime.Now, CheckType.SaleBuyer, (analgin, 2));
				Close(DateTime.Now, CheckType.SaleBuyer, (bandage, 1));
				// The sync is turned into a task, started on the default scheduler and awaited, so
				// the server has the data before the report asks.
				var sync = new SyncCommand().ToTask(env.Config);
				sync.Start(TaskScheduler.Default);
				await sync;
				var report = new MovementReport();
				await report.Start();

				await report.GetData();

				// Анальгин 10 - 3 - 2 = 5 left, Бинт 5 - 1 = 4.
				Assert.Equal(new[] { ("Анальгин", 0m, 5m, 5m), ("Бинт", 0m, 1m, 4m) },
					report.Catalogs.Value.Select(x => (x.Catalog, x.InQuantity, x.OutQuantity, x.EndQuantity)).OrderBy(x => x.Item1));
				report.CurrentCatalog.Value = report.Catalogs.Value.Single(x => x.Catalog == "Анальгин");
				// The per-address rows of the selected product: only the first address sold it.
				var addresses = await env.Query(report.LoadAddresses);
				Assert.Equal(new[] { ("Аптека 1", 5m, 5m) }, addresses.Select(x => (x.Address, x.OutQuantity, x.EndQuantity)));
				report.CurrentGoodsAddress.Value = addresses[0];
				// A row per sale: 3 x 100, 2 x 100.
				var rows = await env.Query(report.LoadItems);
				Assert.Equal(new[] { (3m, 300m), (2m, 200m) }, rows.Select(x => (x.OutQuantity, x.OutRetailSum.Value)).OrderByDescending(x => x.Item1));

				// A supplier unticked: only the lots of the ticked one; none ticked: nothing.
				Assert.Equal(new[] { "Катрен", "Протек" }, report.Suppliers.Value.Select(x => ((SimpleSupplier)x.Item).FullName));
				// Unticking the second supplier leaves only the product whose lot came from the
				// first.
				report.Suppliers.Value[1].IsSelected = false;
				await report.GetData();
				Assert.Equal(new[] { "Анальгин" }, report.Catalogs.Value.Select(x => x.Catalog));
				report.Suppliers.Value[0].IsSelected = false;
				await report.GetData();
				// With no supplier ticked, the report has no rows.
				Assert.Empty(report.Catalogs.Value);
			}
		}
		private class Bookkeeping : BookkeepingReport
		{
			public async Task Start()
			{
				await LoadAddresses();
				// Load is not awaited; it runs after the addresses.
				Load();
			}
		}

		[Fact]
		public async Task Bookkeeping_export_writes_the_accepted_waybills_and_the_daily_sales_to_the_folder()
		{
			var waybill = new Waybill { Address = address, AddressName = address.Name, DocumentDate = Today, IsCreatedByUser = true, ProviderDocumentId = "4711", SupplierName = "Катрен" };
			waybill.Lines.Add(new WaybillLine { Waybill = waybill, Product = "Аспирин", Quantity = 5, SupplierCost = 110m, SupplierCostWithoutNds = 100m, Nds = 10, NdsAmount = 50m, RetailCost = 150m });
			// Totals are calculated before the waybill and its line are saved.
			waybill.Calculate(env.Settings.Value);
			await env.Session(s => { s.Save(waybill); s.Save(waybill.Lines[0]); });
			await using (var s = await env.SessionAsync()) {
				// The waybill is posted through the generic document path, and nothing persists
				// until the Commit.
				await BaseDoc.PostDocument(await BaseDoc.GetDocument(s, InventoryDocType.Waybill, waybill.Id), s, env.Config, null, login);
				await s.Commit();
			}
			var stock = Lot("Бинт", 10, 100);
			Close(DateTime.Now, CheckType.SaleBuyer, (stock, 3));
			// Sale of 3 and return of 1 on the same lot, both today.
			Close(DateTime.Now, CheckType.CheckReturn, (stock, 1));
			var report = new Bookkeeping();
			await report.Start();
			report.Begin.Value = Today;
			report.End.Value = Today;
			// A unique folder under the temporary path, deleted at the end of the test.
			report.Dir.Value = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dratemex-bookkeeping-" + Guid.NewGuid().ToString("N"));

			// OK's query (OK itself ends in Screen.TryClose, which needs WPF).
			var files = await env.Query(s => report.Export(s, report.AddressSelector.GetActiveFilter().Select(x => x.Id).ToArray()));

			string[] Row(string file, int row)
			{
				// Reads the given row of the first sheet of an .xls file with NPOI and returns its
				// cells as text.
				using (var stream = System.IO.File.OpenRead(System.IO.Path.Combine(report.Dir.Value, file)))
					return new NPOI.HSSF.UserModel.HSSFWorkbook(stream).GetSheetAt(0).GetRow(row).Cells.Select(x => x.ToString()).ToArray();
			}
			var period = $"{Today:yyyyMMdd}-{Today:yyyyMMdd}";
			// One file for receipts and one for sales, each named with the period.
			Assert.Equal(new[] { $"Приход {period}.xls", $"Продажи {period}.xls" }, files.Select(System.IO.Path.GetFileName));
			// 5 x 110 = 550 with VAT 50, retail 5 x 150 = 750.
			Assert.Equal(new[] { "Аптека 1", "Катрен", "4711", "550", "50", "750" }, Row($"Приход {period}.xls", 1).Where((x, i) => i != 3 && i != 4));
			// Sales 3 x 100 = 300, returns 100, revenue 300 - 100 = 200.
			Assert.Equal(new[] { "Аптека 1", "300", "100", "0", "200" }, Row($"Продажи {period}.xls", 1).Where((x, i) => i != 1).Take(5));
			System.IO.Directory.Delete(report.Dir.Value, true);
		}
	}
}
