/*
 * Checks the report layer against a fresh test database and a generated workbook. The product
 * movement command writes an .xls file that is read back with NPOI. Snapshot lookups pick the
 * latest stored date not after the asked one. The maximum price register derives costs from a
 * product group's own markups. The operations journal opens the editor of a logged document, and
 * the priority calculation ranks unsold-goods lines. The Database collection runs these tests one
 * at a time with the other classes in that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels;
using DrateMex.Net.Client.ViewModels.Inventory;
using NPOI.HSSF.UserModel;
using Xunit;
using App = DrateMex.Net.Client.Models.App;

namespace DrateMex.Net.Tests
{
	// What the report screens rest on: the product movement export (the screen runs it in a TaskResult, whose
	// window needs WPF), the snapshots the balances start from, the priority ranks of unsold goods.
	[Collection("Database")]
	public class ReportTests
	{
		/// <summary>
		/// Builds a row for one catalog item, address and stock, where day is both the document
		/// number and the March day of its dates. EndQuantity is fixed at 6, retail cost at 50 and
		/// supplier cost without VAT at 30, and the expected totals below depend on these.
		/// </summary>
		private static ProductMovementRow Row(string doc, int day, decimal inQty, decimal outQty, decimal discount = 0) =>
			new ProductMovementRow {
				CatalogGuidId = new Guid("00000000-0000-0000-0000-00000000000a"), Catalog = "Анальгин", AddressId = 1,
				StockId = new Guid("00000000-0000-0000-0000-00000000000b"), DisplayDoc = doc, NumberDoc = day.ToString(),
				DateDoc = new DateTime(2024, 3, day), ActionDate = new DateTime(2024, 3, day),
				InQuantity = inQty, OutQuantity = outQty, EndQuantity = 6, RetailCost = 50, SupplierCostWithoutNds = 30,
				DiscountSum = discount
			};

		[Fact]
		public void Product_movement_export_reads_back_with_balances_and_sums()
		{
			// With DocDetails the expected sheet has one row per document under the product row,
			// and the address names appear in the header.
			var settings = new GoodsReport3Settings {
				Begin = new DateTime(2024, 3, 1), End = new DateTime(2024, 3, 31), AddressNames = "Аптека 1",
				DetailsType = GoodsReportDetailsType.DocDetails
			};
			// A receipt of 10 on day 2, a revaluation whose in quantity of 100 must not reach any
			// total or document row, and a check selling 4 with a discount of 5.
			var rows = new List<ProductMovementRow> {
				Row("Накладная", 2, 10, 0), Row("Переоценка", 3, 100, 0), Row("Чек", 4, 0, 4, discount: 5)
			};
			var command = new GoodsReport3Command(settings, rows);
			// RunSynchronously only accepts an unstarted task, so ToTask hands one back and the
			// export runs on this thread; command.Result then holds the path of the written file.
			command.ToTask(new Client.Config.Config { RootDir = Path.Combine(Path.GetTempPath(), "dratemex-reports") }).RunSynchronously();

			HSSFWorkbook book;
			// HSSFWorkbook reads the whole stream while it is built, so the file can be closed
			// straight after.
			using (var file = File.OpenRead(command.Result))
				book = new HSSFWorkbook(file);
			var sheet = book.GetSheetAt(0);
			// GetRow gives null for an absent row, so this helper is only used on rows that must
			// exist.
			string[] Cells(int row) => sheet.GetRow(row).Cells.Select(x => x.ToString()).ToArray();
			// Row 1 holds the address filter, row 3 the column headers, and product data starts at
			// row 4.
			Assert.Equal("Адреса: Аптека 1", Cells(1)[0]);
			Assert.Equal("Наименование", Cells(3)[0]);
			// Revaluation moves nothing; opening = closing 6 - in 10 + out 4 = 0; 4 of 0 + 10 went out;
			// retail out 4 x 50 + discount 5; supplier out without VAT 4 x 30.
			Assert.Equal(new[] {"Анальгин", "0", "10", "4", "6", "0.4", "205", "120"}, Cells(4));
			// Document rows hold the name, number and short date, and leave the opening and share
			// columns empty; a receipt's sums are 0.
			Assert.Equal(new[] {$"Накладная 2 от {new DateTime(2024, 3, 2):d}", "", "10", "0", "0", "", "0", "0"}, Cells(5));
			Assert.Equal(new[] {$"Чек 4 от {new DateTime(2024, 3, 4):d}", "", "0", "4", "0", "", "205", "120"}, Cells(6));
			// No row after the check: the revaluation gets no document row.
			Assert.Null(sheet.GetRow(7));
		}

		[Fact]
		public void Report_balances_start_from_the_stored_snapshot_not_after_the_period_start()
		{
			// Each fresh config gives an empty database, so the snapshots saved here are the only
			// ones the lookups can find.
			var env = AppBootstrapper.InitDatabase(TestDatabase.FreshConfig());
			var march = new DateTime(2024, 3, 1);
			env.Session(s => {
				s.Save(new StockSnapshoot { StockId = Guid.NewGuid(), Date = march, Quantity = 3 });
				// Address 1 has snapshots on March 1 and April 1, address 2 only in March, address
				// 3 only in April.
				foreach (var (address, date, retail) in new[] {(1u, march, 100m), (2u, march, 50m), (1u, march.AddMonths(1), 70m), (3u, march.AddMonths(1), 10m)})
					s.Save(new DocSnapshoot { AddressId = address, Date = date, RetailAmount = retail });
			}).Wait();

			// At day 20 the March stock snapshot applies. At day 40 April is the latest date and
			// only its rows come back, so address 2, which has no April row, is missing rather
			// than falling back to March.
			var april = env.Query(s => (StockSnapshoot.GetSnapshoot(s, march.AddDays(20)).Quantity, DocSnapshoot.GetSnapshoots(s, march.AddDays(40), new[] {1u, 2u}))).Result;

			Assert.Equal(3, april.Item1);
			Assert.Equal(new[] {70m}, april.Item2.Select(x => x.RetailAmount));
			Assert.Equal(new[] {100m, 50m}, env.Query(s => DocSnapshoot.GetSnapshoots(s, march.AddDays(20), new[] {1u, 2u})).Result.Select(x => x.RetailAmount).OrderByDescending(x => x));
			// A date that has snapshots but none for the asked address gives an empty result, not
			// an exception.
			Assert.Empty(env.Query(s => DocSnapshoot.GetSnapshoots(s, march, new[] {4u})).Result);
			// History that starts after the period: the user is told to load a deeper one.
			var early = march.AddDays(-1);
			// Query runs on a task, so the exception arrives wrapped in AggregateException and its
			// InnerException is checked.
			Assert.IsType<EndUserException>(Assert.Throws<AggregateException>(() => env.Query(s => StockSnapshoot.GetSnapshoot(s, early)).Wait()).InnerException);
			Assert.IsType<EndUserException>(Assert.Throws<AggregateException>(() => env.Query(s => DocSnapshoot.GetSnapshoots(s, early, new[] {3u})).Wait()).InnerException);
		}

		[Fact]
		public async Task Max_price_register_takes_the_special_markups_of_the_products_group()
		{
			var env = AppBootstrapper.InitDatabase(TestDatabase.FreshConfig());
			var address = new Address { Name = "Аптека 1" };
			// Both catalogs are vital; only the first joins a markup group, so the second must
			// fall back to the vitally important markup.
			var (special, vital) = (new Catalog("Анальгин") { VitallyImportant = true, Narcotic = true }, new Catalog("Аспирин") { VitallyImportant = true });
			var (group, other) = (new MarkupGroup("Льготные", address), new MarkupGroup("Сетевые", address));
			MarkupConfig Markup(MarkupType type, MarkupGroup markupGroup, decimal supplier, decimal retail)
				=> new MarkupConfig { Address = address, Type = type, MarkupGroup = markupGroup, Begin = 0, End = 1000, MaxSupplierMarkup = supplier, MaxMarkup = retail };
			await env.Session(s => {
				s.Save(address);
				foreach (var catalog in new[] {special, vital}) {
					catalog.Name = new CatalogName { Name = catalog.FullName };
					s.Save(catalog.Name);
					s.Save(catalog);
					var product = new Product(catalog);
					s.Save(product);
					// Every product gets a maximum producer cost of 100, the base of all expected
					// prices.
					s.Save(new MaxProducerCost { Catalog = catalog, ProductId = product.Id, Cost = 100 });
					if (catalog == special)
						new MarkupAssortment(address, group, product).Save(s);
				}
				s.Save(group);
				s.Save(other);
				// The other group's special markups (50 and 50) differ from the product group's,
				// so picking them would change the expected numbers. Every range spans 0 to 1000,
				// which covers the cost of 100.
				foreach (var markup in new[] {Markup(MarkupType.Special, group, 20, 25), Markup(MarkupType.Special, other, 50, 50), Markup(MarkupType.VitallyImportant, null, 10, 15)})
					s.Save(markup);
			});
			// The screen's constructor builds WPF menu items; its base's makes the rest.
			var register = (CustomMaxProduserCostViewModel)FormatterServices.GetUninitializedObject(typeof(CustomMaxProduserCostViewModel));
			// GetUninitializedObject leaves every field of the derived class at its default, so
			// the test relies on Create and LoadItems needing none of the derived initializers.
			typeof(SlimScreenWithAddress).GetConstructor(Type.EmptyTypes).Invoke(register, null);
			register.Address = address;

			await register.Create();

			// 100 + 20 % = 120, + 25 % of 100 = 145, with VAT 159.50; the other group's markup is not the product's.
			// The vital one without a group: 110, 125, 137.50.
			Assert.Equal(new[] { "Анальгин 20 120 25 145 159.50", "Аспирин 10 110 15 125 137.50" },
				(await env.Query(register.LoadItems)).Select(x => $"{x.Catalog.FullName} {x.WholesaleMarkup:0} {x.MaxWholesaleCost:0} {x.RetailMarkup:0} {x.MaxRetailCostWithoutNDS:0} {x.MaxRetailCost:0.00}").OrderBy(x => x));
		}

		[Fact]
		public async Task Operations_journal_opens_the_document_of_an_entry()
		{
			var env = AppBootstrapper.InitDatabase(TestDatabase.FreshConfig());
			var (address, app, login) = (new Address { Name = "Аптека 1" }, new App { Id = 5 }, new Login { Id = 3, Name = "Иванова" });
			var stock = new Stock { Address = address, Product = "Аспирин", Quantity = 10, RetailCost = 100, Status = StockStatus.Available };
			await env.Session(s => { s.Save(address); s.Save(stock); });
			// The write-off of 2 whose NumberDoc and CloseDate the journal entry below must match.
			var writeoff = GoodsReportTests.WriteOff(env, stock, 2, app, login);
			Program.ConfigureLogging(env.Config);
			var shell = new ShellViewModel(env);
			shell.ShowActionLog();
			// ShowActionLog makes the journal the active item; each Open replaces it with an
			// editor, so ActiveItem is read again after it.
			var journal = (ActionLog)shell.ActiveItem;
			// The entry of the posting, as the company server lists it.
			journal.SelectedItem = new ActionLogItem { TypeDoc = InventoryDocType.Writeoff, Action = DocumentLogAction.Post, DocumentNumber = writeoff.NumberDoc, Date = writeoff.CloseDate.Value };

			await journal.Open();

			var editor = (EditWriteoffDoc)shell.ActiveItem;
			await editor.Load();
			Assert.Equal(writeoff.Id, editor.Doc.Value.Id);

			// A move's posting is found by the time it was sent.
			var move = new DisplacementDoc { Address = address, DstAddress = new Address { Name = "Аптека 2" }, Date = DateTime.Now, AccountingDate = DateTime.Today };
			// The destination address is saved first so the move can refer to it when it is
			// created.
			await env.Session(s => s.Save(move.DstAddress));
			await env.Execute(s => move.Create(s, app, login, true));
			await DisplacementDoc.Post(new[] { move }, env.Config, login, null);
			// Reloaded so that NumberDoc and CloseDate are the values Post stored.
			move = await env.Query(s => s.Get<DisplacementDoc>(move.Id));
			journal.SelectedItem = new ActionLogItem { TypeDoc = InventoryDocType.Displacement, Action = DocumentLogAction.Post, DocumentNumber = move.NumberDoc, Date = move.CloseDate.Value };

			await journal.Open();

			var moveEditor = (EditDisplacementDoc)shell.ActiveItem;
			await moveEditor.Load();
			Assert.Equal(move.Id, moveEditor.Doc.Value.Id);
		}

		[Fact]
		public void Priority_list_ranks_unsold_goods_by_the_most_specific_rule()
		{
			var env = AppBootstrapper.InitDatabase(TestDatabase.FreshConfig());
			var (a, b) = (new Address { Name = "Аптека 1" }, new Address { Name = "Аптека 2" });
			var (p, q) = (new Producer { Name = "Фармстандарт" }, new Producer { Name = "Озон" });
			var (product, other) = (new Product { Id = 1, GuidId = Guid.NewGuid(), Name = "Анальгин" }, new Product { Id = 2, GuidId = Guid.NewGuid(), Name = "Аспирин" });
			env.Session(s => {
				foreach (var x in new object[] {a, b, p, q, product, other})
					s.Save(x);
				// Three visible rules for the same product: with address and producer, with
				// producer only, and with the product alone. The hidden rule for address b and
				// producer q must be ignored.
				new Priority { Address = a, Product = product, Producer = p }.Save(s);
				new Priority { Product = product, Producer = p }.Save(s);
				new Priority { Product = product }.Save(s);
				var hidden = new Priority { Address = b, Product = product, Producer = q };
				hidden.Hide();
				hidden.Save(s);
			}).Wait();
			// Lines start at 9, so a null afterwards shows the value was cleared. Address and
			// producer match by id, the product by its GuidId.
			UnsoldGoodsLine Line(Address address, Producer producer, Product x) => new UnsoldGoodsLine { AddressId = address.Id, ProducerId = producer.Id, ProductId = x.GuidId, Priority = 9 };
			var lines = new[] {Line(a, p, product), Line(b, p, product), Line(b, q, product), Line(a, p, other)};

			env.Query(s => Priority.CalculatePriority(s, lines)).Wait();

			// Expected: a with p takes the full rule (1); b with p takes the product-and-producer
			// rule (2); b with q takes the product-only rule (3), because its own rule is hidden;
			// the other product has no rule and gets null.
			Assert.Equal(new int?[] {1, 2, 3, null}, lines.Select(x => x.Priority));
		}
	}
}
