/*
 * Runs the goods reports over a database built again for each test, since xUnit creates the class
 * once per test. Documents are posted through the model calls the screens use, and section sums
 * are checked by row description. The constructor opens a till and stores one lot of 10 at 60 /
 * 100. SellAndWriteOff then sells 3 of that lot and writes off 2. Tests seed their own opening
 * balance as they need it: a stock snapshot for the movement-date and daily reports, a document
 * snapshot for the document-date one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels;
using DrateMex.Net.Client.ViewModels.Inventory;
using Xunit;
using App = DrateMex.Net.Client.Models.App;

namespace DrateMex.Net.Tests
{
	// The goods reports through their screens' own queries, on a lot on hand at the start (a snapshot), a check
	// that sold 3 of it and a write-off of 2, made as the cash desk and the write-off screen make them; the lots'
	// ledger (StockActions) the movement-date balances read is written by the postings themselves.
	[Collection("Database")]
	public class GoodsReportTests
	{
		/// <summary>
		/// A field initialiser, so each test gets its own Env from a new FreshConfig.
		/// </summary>
		private readonly Env env = AppBootstrapper.InitDatabase(TestDatabase.FreshConfig());
		private readonly Address address = new Address { Name = "Аптека на Ленина" };
		private readonly App app = new App { Id = 5 };
		private readonly Login login = new Login { Id = 3, Name = "Иванова" };
		private readonly Stock stock;
		private readonly Frontend till;

		public GoodsReportTests()
		{
			login.ActiveApp = app;
			till = Till.Open(env, app, login);
			// 10 on hand at supplier 60, retail 100: opening 600 / 1000.
			stock = new Stock { Address = address, Product = "Аспирин", Quantity = 10, SupplierCost = 60, RetailCost = 100, Status = StockStatus.Available };
			// The address is saved before the lot that refers to it. Wait holds the constructor
			// until both are stored, so every test starts with the lot in the database.
			env.Session(s => { s.Save(address); s.Save(stock); }).Wait();
		}

		/// <summary>
		/// A buyer sale of 3 at the till (null: no edit of the check), then a write-off of 2, which
		/// leaves 5 of the 10.
		/// </summary>
		private void SellAndWriteOff()
		{
			till.Close(DateTime.Now, CheckType.SaleBuyer, null, (stock, 3));
			WriteOff(env, stock, 2, app, login);
		}

		// A write-off of the lot, posted as the write-off screen posts it.
		internal static WriteoffDoc WriteOff(Env env, Stock stock, decimal quantity, App app, Login login)
		{
			// Creation runs in its own call. The line is added in a second session that reloads
			// the document by Id, so it works on the stored document.
			var writeoff = new WriteoffDoc(stock.Address, app, login);
			env.Execute(s => writeoff.Create(s, app, login, true)).Wait();
			env.Session(s => {
				var loaded = s.Load<WriteoffDoc>(writeoff.Id);
				// AddLine returns three objects, and all three are saved before posting.
				var (line, log, reserve) = loaded.AddLine(s.Get<Stock>(stock.Id), quantity);
				s.Save(line);
				s.Save(log);
				s.Save(reserve);
				loaded.PostWithNewQuantities(s, login, null);
			}).Wait();
			// Re-read in a new query, so the caller gets the document as posted.
			return env.Query(s => s.Get<WriteoffDoc>(writeoff.Id)).Result;
		}

		/// <summary>
		/// The report is given one address; passing false keeps it listed but unselected.
		/// </summary>
		private static List<Selectable<Address>> Selected(Address address, bool selected) => new List<Selectable<Address>> { new Selectable<Address>(address) { IsSelected = selected } };

		/// <summary>
		/// Single throws unless exactly one row has this description. Trimming lets the indented
		/// total rows match.
		/// </summary>
		private static (decimal?, decimal?) Sums(IEnumerable<GoodsReportLine> rows, string description)
			=> rows.Where(x => x.Description?.Trim() == description).Select(x => (x.SupplierSum, x.RetailSum)).Single();

		[Fact]
		public async Task Goods_report_by_movement_date_closes_with_opening_plus_receipts_less_issues()
		{
			// Snapshot of 10 on the first day of the period: the opening is 10 x 60 / 10 x 100 =
			// 600 / 1000.
			await env.Session(s => s.Save(new StockSnapshoot { StockId = stock.Id, Date = DateTime.Today, Quantity = 10 }));
			// A waybill of 5 at supplier 80, retail 120 (400 / 600), posted as the waybill screens post it.
			var waybill = new Waybill { Address = address, AddressName = address.Name, DocumentDate = DateTime.Today, IsCreatedByUser = true, ProviderDocumentId = "4711", SupplierName = "Протек" };
			waybill.Lines.Add(new WaybillLine { Waybill = waybill, Product = "Анальгин", Quantity = 5, SupplierCost = 80, RetailCost = 120 });
			await env.Session(s => { s.Save(waybill); s.Save(waybill.Lines[0]); });
			await using (var s = await env.SessionAsync()) {
				// GetDocument loads the waybill as a document of type Waybill, and PostDocument
				// posts it. Nothing is stored until Commit.
				await BaseDoc.PostDocument(await BaseDoc.GetDocument(s, Contract.InventoryDocType.Waybill, waybill.Id), s, null, null, login);
				await s.Commit();
			}
			SellAndWriteOff();
			var report = new GoodsReport { Addresses2 = { Value = Selected(address, true) } };
			// Begin and End on the same day give a one-day period.
			report.Begin.Value = report.End.Value = DateTime.Today;

			await report.Generate();

			var rows = report.Items.Value;
			Assert.Equal((600m, 1000m), Sums(rows, "Остаток на начало периода"));
			// The waybill's row carries the supplier name as its counterparty.
			Assert.Equal((400m, 600m, "Протек"), rows.Where(x => x.Document == "Приходная накладная").Select(x => (x.SupplierSum, x.RetailSum, x.Counterparty)).Single());
			Assert.Equal((400m, 600m), Sums(rows, "Итого по приходу"));
			// Sales 3 x 60 / 3 x 100; write-off 2 x 60 / 2 x 100; issues 180 + 120 / 300 + 200.
			Assert.Equal((180m, 300m), Sums(rows, "Продажи по кассе"));
			Assert.Equal((120m, 200m), rows.Where(x => x.Document == "Списание").Select(x => (x.SupplierSum, x.RetailSum)).Single());
			Assert.Equal((300m, 500m), Sums(rows, "Итого по расходу"));
			// 600 + 400 - 300 = 700; 1000 + 600 - 500 = 1100 (5 left of the lot at 60 / 100, the 5 received at 80 / 120).
			Assert.Equal((700m, 1100m), Sums(rows, "Остаток на конец периода"));
		}

		[Fact]
		public void Daily_sales_report_gives_a_row_per_day_with_empty_days_at_zero()
		{
			// The snapshot is dated yesterday, the first day of this two-day period.
			env.Session(s => s.Save(new StockSnapshoot { StockId = stock.Id, Date = DateTime.Today.AddDays(-1), Quantity = 10 })).Wait();
			SellAndWriteOff();
			var report = new GoodsReportDaySales { Addresses2 = { Value = Selected(address, true) } };
			report.Begin.Value = DateTime.Today.AddDays(-1);
			report.End.Value = DateTime.Today;

			report.Generate().Wait();

			// Only the dated rows in section Sort1 17 are compared; rows without a date there,
			// such as the total, are left out.
			var days = report.Items.Value.Where(x => x.Sort1 == 17 && x.DocumentDate != null).Select(x => (x.DocumentDate, x.SupplierSum, x.RetailSum, x.Bold));
			// Nothing sold yesterday; today 3 x 60 / 3 x 100.
			Assert.Equal(new[] { (DateTime.Today.AddDays(-1), 0m, 0m, false), (DateTime.Today, 180m, 300m, false) }, days.Select(x => (x.DocumentDate.Value, x.SupplierSum.Value, x.RetailSum.Value, x.Bold)));
			// The section total equals the one day with sales.
			Assert.Equal((180m, 300m), Sums(report.Items.Value, "Итого Продажи по кассе"));
		}

		[Fact]
		public async Task Goods_report_by_document_date_closes_with_opening_plus_receipts_less_issues()
		{
			// The document-date report opens from this address snapshot of sums, not from the
			// stock snapshot.
			env.Session(s => s.Save(new DocSnapshoot { AddressId = address.Id, Date = DateTime.Today, SupplierAmount = 600, RetailAmount = 1000, StockAmount = 1000, RetailMarkup = 400 })).Wait();
			SellAndWriteOff();
			// A waybill of 500 at supplier prices, priced at 800 retail, received today.
			var waybill = new Waybill { Address = address, AddressName = address.Name, DocumentDate = DateTime.Today, IsCreatedByUser = true, ProviderDocumentId = "4711", Sum = 500, RetailSum = 800 };
			await env.Session(s => s.Save(waybill));
			await using (var s = await env.SessionAsync()) {
				// Posted through the waybill's own Post, then committed.
				await waybill.Post(s);
				await s.Commit();
			}
			var report = new GoodsReportDocumentDate { Addresses2 = { Value = Selected(address, true) } };
			report.Begin.Value = report.End.Value = DateTime.Today;

			// LoadData runs inside a query, with no call to Generate.
			var rows = await env.Query(report.LoadData);

			Assert.Equal((600m, 1000m), Sums(rows, "Остаток на начало периода"));
			Assert.Equal((500m, 800m), Sums(rows, "Итого по приходу"));
			// Issues: check 180 / 300 + write-off 120 / 200.
			Assert.Equal((300m, 500m), Sums(rows, "Итого по расходу"));
			// 600 + 500 - 300 = 800; 1000 + 800 - 500 = 1300.
			Assert.Equal((800m, 1300m), Sums(rows, "Остаток на конец периода"));
		}

		[Fact]
		public async Task Goods_report_totals_a_surplus_and_a_shortage_stocktaking_each_in_its_section()
		{
			// Counted 12 of 10, then 10 of 12: 2 x 60 / 2 x 100 in and out.
			foreach (var fact in new[] { 12u, 10u }) {
				var doc = new Inventory2Doc(address, app, login);
				await env.Session(s => doc.Create(s, app, login));
				// The lot is read again on each pass, so the second count of 10 is set against the
				// 12 the first posting left.
				doc.Lines.Add(new Inventory2Line(doc, await env.Query(s => s.Get<Stock>(stock.Id)), fact));
				// Called after the line is added and before the document is saved.
				doc.UpdateStat();
				await env.Session(s => s.Update(doc));
				// Each stocktaking is posted from a freshly loaded copy.
				await env.Session(s => s.Load<Inventory2Doc>(doc.Id).Post(s, login));
			}
			var report = new GoodsReport { Addresses2 = { Value = Selected(address, true) } };
			report.Begin.Value = report.End.Value = DateTime.Today;

			var rows = await env.Query(report.LoadData);

			// The two document totals fall under Sort1 4 and 14, each 2 x 60 / 2 x 100 = 120 /
			// 200.
			Assert.Equal(new[] { (4, 120m, 200m), (14, 120m, 200m) }, rows.Where(x => x.Description?.StartsWith("   Итого по документу Инвентаризация 2") == true)
				.Select(x => (x.Sort1, x.SupplierSum.Value, x.RetailSum.Value)));
		}

		[Fact]
		public void Addresses_listed_but_none_selected_give_no_movement()
		{
			SellAndWriteOff();
			// The address is listed but unselected, so the sale and write-off made above must not
			// show.
			var report = new GoodsReport { Addresses2 = { Value = Selected(address, false) } };
			report.Begin.Value = report.End.Value = DateTime.Today;

			var rows = env.Query(report.LoadData).Result;

			// No row may carry a document Id or a positive sum; header rows with neither are
			// allowed.
			Assert.DoesNotContain(rows, x => x.Id != null || x.SupplierSum > 0 || x.RetailSum > 0);
		}
	}
}
