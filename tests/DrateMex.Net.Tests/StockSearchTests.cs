/*
 * Exercises the stock lot search screens against a fresh database. Each test seeds lots through
 * NewStock, opens a screen by activating it the way its conductor would, then changes a search
 * term or price and awaits the next list the screen publishes. The constructor has to run first:
 * it builds the database, puts the login and app on the environment and saves both addresses,
 * which the seeded lots refer to. Results are compared as product-and-quantity strings, so both
 * the content and the order of each list are checked.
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
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory.Cashbox;
using Xunit;
using App = DrateMex.Net.Client.Models.App;

namespace DrateMex.Net.Tests
{
	// The lot choosers whose raw SQL reads the stocks columns by the first commit's names: the documents' stock search
	// (StockSearch.ItemsQuery) and the till's stock chooser (StockChooser.UnsafeQueryStocks).
	[Collection("Database")]
	public class StockSearchTests
	{
		private readonly Env env;
		private readonly Address address = new Address { Name = "Аптека на Ленина" };
		private readonly Address other = new Address { Name = "Аптека на Мира" };
		private readonly App app = new App { Id = 12 };
		/// <summary>
		/// Only the DisplacementDocWrite permission is granted; the constructor then makes app this
		/// login's active app.
		/// </summary>
		private readonly Login login = new Login { Id = 3, Name = "Иванова", Permissions = new List<Permission> { new Permission("DisplacementDocWrite") } };
		/// <summary>
		/// Shared catalog id given to the till chooser's lots so StockChooser can select them by
		/// it; lots seeded without one get a new Guid each, so no two of them share a catalog.
		/// </summary>
		private readonly Guid catalog = Guid.NewGuid();

		public StockSearchTests()
		{
			// Runs for every test, since xUnit constructs the class anew for each test method.
			var config = TestDatabase.FreshConfig();
			Program.ConfigureLogging(config);
			env = AppBootstrapper.InitDatabase(config);
			login.ActiveApp = app;
			env.Login.Value = login;
			env.App.Value = app;
			// Addresses are saved before any lot, since NewStock defaults each lot's Address to
			// address and the chooser tests compare its Id.
			env.Session(s => {
				s.Save(address);
				s.Save(other);
			}).Wait();
		}

		/// <summary>
		/// Saves a lot and blocks until the save ends, so screens opened afterwards can read it. By
		/// default a lot is Available at address, with no barcode and no expiry; the shipper, the
		/// manufacture and inventory dates and WaitConfirmSgtinQuantity are fixed values that the
		/// displacement test reads back.
		/// </summary>
		private Stock NewStock(string product, decimal quantity, decimal retailCost, string barcode = null, Address at = null,
			StockStatus status = StockStatus.Available, Guid? catalogGuidId = null, DateTime? exp = null)
		{
			var stock = new Stock { Address = at ?? address, Product = product, Barcode = barcode, Quantity = quantity, RetailCost = retailCost,
				Status = status, CatalogGuidId = catalogGuidId ?? Guid.NewGuid(), Exp = exp, DateOfManufacture = DateTime.Today.AddYears(-1),
				InventoryDate = DateTime.Today, ShipperId = "4607", WaitConfirmSgtinQuantity = 1 };
			env.Session(s => s.Save(stock)).Wait();
			return stock;
		}

		// Activates the screen as its conductor does and waits for its load, or for its first list.
		private static Task Open(SlimScreen screen) => Open(screen, screen.DbReloadToken);

		private static async Task<T> Open<T>(SlimScreen screen, IObservable<T> loaded)
		{
			// The task subscribes before Activate, so a list published during activation is still
			// caught; FirstAsync takes that one emission, and Timeout fails the test after 30
			// seconds instead of letting it hang.
			var task = loaded.FirstAsync().Timeout(TimeSpan.FromSeconds(30)).ToTask();
			((IActivate)screen).Activate();
			return await task;
		}

		/// <summary>
		/// Skip(1) drops the value the NotifyValue holds now, so the task completes only on a later
		/// list, and null values are skipped; call it before changing the input that triggers the
		/// reload.
		/// </summary>
		private static Task<List<T>> Next<T>(NotifyValue<List<T>> items)
			=> items.Skip(1).Where(x => x != null).FirstAsync().Timeout(TimeSpan.FromSeconds(30)).ToTask();

		/// <summary>
		/// Quantities are printed without decimals, so a lot of Аспирин with quantity 5 reads
		/// "Аспирин 5"; lots are joined with commas in list order.
		/// </summary>
		private static string Names(IEnumerable<Stock> stocks) => String.Join(", ", stocks.Select(x => $"{x.Product} {x.Quantity:0}"));

		[Fact]
		public async Task Displacement_editor_finds_lots_by_name_and_barcode_and_adds_the_chosen_one()
		{
			NewStock("Аспирин Кардио", 3, 90, "4601234567893");
			var chosen = NewStock("Аспирин", 5, 120, "4607000000011");
			NewStock("Бинт", 2, 40);
			// An empty lot, a lot at the other address and an in-transit lot, none of which the
			// search may list.
			NewStock("Аспирин", 0, 120);
			NewStock("Аспирин", 4, 120, at: other);
			NewStock("Аспирин", 6, 120, status: StockStatus.InTransit);
			var doc = new DisplacementDoc { Address = address, DstAddress = other, Date = DateTime.Now, AccountingDate = DateTime.Today };
			await env.Execute(s => doc.Create(s, app, login, true));
			var editor = new EditDisplacementDoc(doc.Id);
			await Open(editor, editor.Doc.Where(x => x != null));

			var found = new List<string>();
			Stock item = null;
			// Answers the dialogs Add opens: a StockSearch is searched by name and then by
			// barcode, and the found lot is entered; an EditStock gets quantity 2 and OK.
			env.ResultRunner = async result => {
				var model = ((DialogResult)result).Model;
				if (model is EditStock edit) {
					await Open(edit);
					edit.Stock.Value.Quantity = 2;
					await edit.OK();
					return;
				}
				var search = (StockSearch)model;
				// Items already holds a value before the load, hence Skip(1) to wait for the
				// loaded list.
				found.Add(Names(await Open(search, search.Items.Skip(1).Where(x => x != null))));
				var next = Next(search.Items);
				search.SearchBehavior.ActiveSearchTerm.Value = "аспир";
				found.Add(Names(await next));
				next = Next(search.Items);
				search.SearchBehavior.ActiveSearchTerm.Value = "4607000000011";
				var items = await next;
				found.Add(Names(items));
				// Single also checks that the barcode matched exactly one lot.
				search.CurrentItem.Value = item = items.Single();
				search.EnterItem();
			};
			await editor.Add();

			// Free lots of the address with goods, by name then price: the empty, in-transit and other address lots are not.
			Assert.Equal(new[] { "Аспирин 5, Аспирин Кардио 3, Бинт 2", "Аспирин 5, Аспирин Кардио 3", "Аспирин 5" }, found);
			var line = editor.Lines.Single();
			// Two of the chosen lot's 5 are moved: the lot keeps 3 as its quantity and holds 2 as
			// reserved.
			Assert.Equal((chosen.Id, 2m), (line.SrcStock.Id, line.Quantity));
			Assert.Equal((3m, 2m), (line.SrcStock.Quantity, line.SrcStock.ReservedQuantity));
			// Columns the search reads under the first commit's names (shipper_id, date_of_manufacture, ...).
			Assert.Equal(("4607", DateTime.Today.AddYears(-1), DateTime.Today, 1m),
				(item.ShipperId, item.DateOfManufacture, item.InventoryDate, item.WaitConfirmSgtinQuantity));
		}

		// EditInventoryDoc2.Search: with the user's answer to go on picking.
		private class PartialInventorySearch : StockSearch
		{
			public PartialInventorySearch(Address address, Func<List<Stock>, StockSearch, Task> picked)
				: base(address, "", Mode.Inventory, false, picked) { }

			public override bool Confirm(string question) => false;
		}

		[Fact]
		public async Task Partial_inventory_takes_the_picked_lot_with_its_unavailable_codes()
		{
			var stock = NewStock("Аспирин", 5, 120);
			(stock.KatMark, stock.Gtin) = (1, "04601234567893");
			// KatMark 1 and a Gtin mark the lot as code-tracked; its two Sgtin codes flagged
			// IsNotAvailable are subtracted by the search, so 5 - 2 = 3 is shown.
			await env.Session(s => {
				s.Update(stock);
				for (var i = 1; i <= 2; i++)
					s.Save(new Client.Models.HonestSign.Sgtin(stock.Gtin + "SERIAL000000" + i, stock) { IsNotAvailable = true });
			});
			string picked = null;
			var search = new PartialInventorySearch(address, (stocks, _) => {
				picked = Names(stocks);
				return Task.CompletedTask;
			});
			var items = await Open(search, search.Items.Skip(1).Where(x => x != null));
			// The search shows the lot less its 2 unavailable codes; the inventory gets its whole quantity.
			Assert.Equal("Аспирин 3", Names(items));
			search.CurrentItem.Value = items.Single();
			search.EnterItem();
			// The callback gets the lot's stored quantity, 5, not the 3 the list showed.
			Assert.Equal("Аспирин 5", picked);
		}

		[Fact]
		public async Task Till_chooser_lists_the_lots_of_the_product_soonest_expiry_first_and_filters_by_text()
		{
			NewStock("Аспирин", 5, 120, "4607000000011", catalogGuidId: catalog, exp: DateTime.Today.AddYears(2));
			// This lot expires a year sooner than the 120 one, so it is listed first although it
			// was saved second.
			NewStock("Аспирин", 3, 110, "4607000000028", catalogGuidId: catalog, exp: DateTime.Today.AddYears(1));
			NewStock("Аспирин", 0, 120, catalogGuidId: catalog);
			NewStock("Аспирин", 4, 120, at: other, catalogGuidId: catalog);
			// Zero retail cost: this lot is excluded, like the empty lot, the lot at the other
			// address and Бинт from another catalog.
			NewStock("Аспирин", 4, 0, catalogGuidId: catalog);
			NewStock("Бинт", 2, 40);
			// Frontend.ExpStocks opens it for the current line's lot; it takes the shell's current address.
			new ShellViewModel(env).CurrentAddress.Value = address;
			var chooser = new StockChooser(catalog, new List<CheckLine>(), address);

			// The chooser is given an empty list of check lines.
			var items = await Open(chooser, chooser.Items.Skip(1).Where(x => x != null));
			// Free lots of the catalog form at the address with a price: not the empty, priceless, other address or other form ones.
			Assert.Equal("Аспирин 3, Аспирин 5", Names(items));
			// The first lot is the one that expires soonest, priced 110, at address.
			Assert.Equal((110m, address.Id), (items[0].RetailCost.Value, items[0].Address.Id));

			var next = Next(chooser.Items);
			// Typing the later-expiring lot's barcode narrows the list to that lot alone.
			chooser.SearchText.Value = "4607000000011";
			Assert.Equal("Аспирин 5", Names(await next));
		}

		[Fact]
		public async Task Till_price_search_lists_the_free_lots_at_the_price_soonest_expiry_first()
		{
			NewStock("Аспирин", 5, 120, exp: DateTime.Today.AddYears(2));
			NewStock("Бинт", 2, 120, exp: DateTime.Today.AddYears(1));
			// Expiries 1, 2 and 3 years ahead order the list Бинт, Аспирин at 120, Аспирин at 110;
			// the lot at the other address is left out.
			NewStock("Аспирин", 3, 110, exp: DateTime.Today.AddYears(3));
			NewStock("Аспирин", 4, 120, at: other);
			// Frontend.FindByRetailCost opens it; it takes the shell's current address.
			new ShellViewModel(env).CurrentAddress.Value = address;
			var dialog = new FindByRetailCostDialog(new List<CheckLine>());
			Assert.Equal("Бинт 2, Аспирин 5, Аспирин 3", Names(await Open(dialog, dialog.Items.Skip(1).Where(x => x != null))));

			var next = Next(dialog.Items);
			// The price 120 drops the 110 lot and keeps the expiry order of the rest.
			dialog.RetailCostStr.Value = "120";
			Assert.Equal("Бинт 2, Аспирин 5", Names(await next));
		}

		[Fact]
		public void Code_status_migration_of_an_older_database_reads_the_stock_columns()
		{
			// Gives the migration a stocks row to read; the test passes if Up completes without
			// throwing.
			NewStock("Аспирин", 5, 120);
			using (var connection = TestDatabase.Open())
				new Client.Models.Commands.Migrations.SgtinChangeStatus().Up(connection);
		}

		// The till's lot choice of a scan: a lot no longer in the database is listed as it came.
		[Fact]
		public async Task Lot_choice_of_a_scan_lists_its_lots_also_when_one_is_no_longer_in_the_database()
		{
			// Caliburn's service locator returns null for every type and key from here on.
			IoC.GetInstance = (type, key) => null;
			var lot = NewStock("Аспирин", 5, 120m);
			// Never saved to the database, unlike lot.
			var gone = new Stock { Product = "Аспирин", Address = address, Status = StockStatus.Available, Quantity = 1, RetailCost = 120m };
			var dialog = new SelectStock(new List<Stock> { gone, lot });
			await dialog.Load();
			// Both lots are listed in the order they were given.
			Assert.Equal(new[] { gone.Id, lot.Id }, dialog.Items.Value.Select(x => x.Id));
		}
	}
}
