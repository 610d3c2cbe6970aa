/*
 * Drives the stock card through a chain of reactive loads. Database changes and the address and
 * status filters reload the product list. Picking a product loads its lots, and the lot list picks
 * its first lot and rebuilds the per-address sums and their total. The current lot then loads its
 * ledger and its marking documents. Each load runs through RxQuery on a stateless session.
 * StockQuery holds the filters used by both the product and the lot queries, so the two lists
 * agree. The commands act on the current product, lot or marking document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Parts;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// The stock card: the products in stock, then the lots of the chosen product, its quantities per address with
	/// their total, the ledger of the chosen lot (its stock actions) and the marking documents of its codes.
	/// </summary>
	public class StockAssortment : SlimScreen
	{
		// A product in stock: its catalog entry with the quantity of its lots.
		public class CatalogRow
		{
			/// <summary>
			/// Key of the grouping in LoadCatalogs; LoadStocks uses it to pick the lots of the
			/// chosen row.
			/// </summary>
			public Guid CatalogId { get; set; }
			public string Product { get; set; }
			public decimal Quantity { get; set; }
			public override string ToString() => Product;
		}

		public StockAssortment()
		{
			DisplayName = "Товарные запасы по товарам";
			StatusFilter.Value = SelectableHelper.FromEnum<StockStatus>();
			// The typed prefix picks the first product whose name starts with it, ignoring case in
			// the current culture; with no list or no match the lookup yields null.
			CatalogsSearch = new QuickSearch<CatalogRow>(UiScheduler,
				v => Catalogs.Value?.FirstOrDefault(x => x.Product?.StartsWith(v, StringComparison.CurrentCultureIgnoreCase) == true),
				x => CurrentCatalog.Value = x);
			TrackDb(typeof(Stock));
			// Filter changes within 100 ms are joined into one product query.
			DbReloadToken
				.Merge(CurrentFilter.Changed())
				.Merge(StatusFilter.FilterChanged())
				.Throttle(TimeSpan.FromMilliseconds(100), UiScheduler)
				.SelectMany(_ => RxQuery(IsAsyncOperationInProgress, LoadCatalogs))
				.Subscribe(Catalogs, CloseCancellation.Token);
			// Throttled so that scrolling through products does not start a lot query for each row
			// passed.
			CurrentCatalog.Throttle(Consts.ScrollLoadTimeout, UiScheduler)
				.SelectMany(_ => RxQuery(IsAsyncOperationInProgress, LoadStocks))
				.Subscribe(Stocks, CloseCancellation.Token);
			// Setting CurrentStock here starts both lot-level loads below. Lots are grouped by
			// address id, and lots with no address fall into one group. Example: lots of 3 and 5
			// at address A and 2 at B give rows A 8 and B 2, and a total of 10.
			Stocks.Subscribe(x => {
				CurrentStock.Value = x?.FirstOrDefault();
				var addresses = (x ?? new List<Stock>())
					.GroupBy(y => y.Address?.Id)
					.Select(y => new StockAddress {
						Address = y.First().Address,
						DeliveryQuantity = y.Sum(z => z.SupplyQuantity),
						Quantity = y.Sum(z => z.Quantity),
						ReservedQuantity = y.Sum(z => z.ReservedQuantity),
						WaitConfirmSgtinQuantity = y.Sum(z => z.WaitConfirmSgtinQuantity),
					})
					.OrderBy(y => y.AddressName)
					.ToList();
				StockAddresses.Value = addresses;
				// The total is a list of one row over the address rows.
				StockAddressesTotal.Value = new List<StockAddressTotal> {
					new StockAddressTotal {
						DeliveryQuantity = addresses.Sum(y => y.DeliveryQuantity),
						Quantity = addresses.Sum(y => y.Quantity),
						ReservedQuantity = addresses.Sum(y => y.ReservedQuantity),
						WaitConfirmSgtinQuantity = addresses.Sum(y => y.WaitConfirmSgtinQuantity),
					}
				};
			});
			// The loader reads CurrentStock.Value when it runs rather than the throttled value, so
			// it always sees the latest lot.
			CurrentStock.Throttle(Consts.ScrollLoadTimeout, UiScheduler)
				.SelectMany(_ => RxQuery(LoadStockActions))
				.Subscribe(StockActions, CloseCancellation.Token);
			// A separate throttled pipeline from the ledger, so the two queries run independently.
			CurrentStock.Throttle(Consts.ScrollLoadTimeout, UiScheduler)
				.SelectMany(_ => RxQuery(LoadMarkingDocs))
				.Subscribe(MarkingDocs, CloseCancellation.Token);
			CurrentCatalog.Select(x => x != null).Subscribe(CanShowDescription);
			CurrentStock.Select(x => x != null).Subscribe(CanOpen);
		}

		public QuickSearch<CatalogRow> CatalogsSearch { get; }
		public NotifyValue<StockAddressFilter[]> Filter { get; set; }
		public NotifyValue<StockAddressFilter> CurrentFilter { get; set; }
		public NotifyValue<IList<Selectable<StockStatus>>> StatusFilter { get; set; }
		public NotifyValue<List<CatalogRow>> Catalogs { get; set; }
		public NotifyValue<CatalogRow> CurrentCatalog { get; set; }
		public NotifyValue<List<Stock>> Stocks { get; set; }
		public NotifyValue<Stock> CurrentStock { get; set; }
		public NotifyValue<List<StockAddress>> StockAddresses { get; set; }
		public NotifyValue<List<StockAddressTotal>> StockAddressesTotal { get; set; }
		public NotifyValue<List<StockAction>> StockActions { get; set; }
		public NotifyValue<StockAction> CurrentStockAction { get; set; }
		public NotifyValue<List<MarkingDocument>> MarkingDocs { get; set; }
		public NotifyValue<MarkingDocument> CurrentMarkingDoc { get; set; }
		public NotifyValue<bool> CanShowDescription { get; set; }
		public NotifyValue<bool> CanOpen { get; set; }
		public NotifyValue<bool> CanReject { get; set; }

		/// <summary>
		/// A new set is built on each call, so a caller may change it without affecting other
		/// callers.
		/// </summary>
		public static HashSet<string> GetStockVisibility()
		{
			return new HashSet<string> {
				nameof(Stock.AddressName),
				nameof(Stock.Barcode),
				nameof(Stock.Product),
				nameof(Stock.Producer),
				nameof(Stock.Exp),
				nameof(Stock.DisplayedQuantity),
				nameof(Stock.ReservedQuantity),
				nameof(Stock.SupplierCost),
				nameof(Stock.RetailCost),
				nameof(Stock.SupplierFullName),
				nameof(Stock.WaybillNumber),
				nameof(Stock.DocumentDate),
				nameof(Stock.Gtin),
			};
		}

		protected override void OnInitialize()
		{
			base.OnInitialize();
			var canReject = Login?.HasWritePermission(PermissionItem.StockReject) ?? false;
			// Lots already marked defective cannot be rejected again; the permission is read once
			// here.
			CurrentStock.Select(x => x != null && x.RejectStatus != RejectStatus.Defective && canReject).Subscribe(CanReject);
		}

		public override Task Load()
		{
			// The first entry, with a null address, means all addresses; as the default it lets
			// StockQuery skip the address condition.
			Filter.Value = new[] { new StockAddressFilter(null) }
				.Concat(Addresses.Select(x => new StockAddressFilter(x)))
				.ToArray();
			CurrentFilter.Value = Filter.Value[0];
			return base.Load();
		}

		private IQueryable<Stock> StockQuery(IStatelessSession s)
		{
			// A lot shows while it has stock or a reserve; hidden lots never show.
			var query = s.Query<Stock>().Where(x => !x.Hidden && (x.Quantity > 0 || x.ReservedQuantity > 0));
			var address = CurrentFilter.Value?.Address;
			if (address != null)
				query = query.Where(x => x.Address == address);
			// A status condition is added only when the status filter reports a restriction.
			if (StatusFilter.IsFiltred()) {
				var statuses = StatusFilter.GetValues();
				query = query.Where(x => statuses.Contains(x.Status));
			}
			return query;
		}

		public List<CatalogRow> LoadCatalogs(IStatelessSession s)
		{
			// Only three columns are read, and the grouping runs in memory. Lots of 2 and 3 under
			// one catalog id give a row of 5, named after the first non-null product name in the
			// group.
			return StockQuery(s)
				.Select(x => new { x.CatalogGuidId, x.Product, x.Quantity })
				.ToList()
				.GroupBy(x => x.CatalogGuidId)
				.Select(x => new CatalogRow {
					CatalogId = x.Key,
					Product = x.Select(y => y.Product).FirstOrDefault(y => y != null),
					Quantity = x.Sum(y => y.Quantity),
				})
				.OrderBy(x => x.Product)
				.ToList();
		}

		public List<Stock> LoadStocks(IStatelessSession s)
		{
			var catalog = CurrentCatalog.Value;
			if (catalog == null)
				return new List<Stock>();
			// The address is fetched because a stateless session cannot load it lazily;
			// AddressName falls back to it when it is not stored.
			var items = StockQuery(s)
				.Where(x => x.CatalogGuidId == catalog.CatalogId)
				.Fetch(x => x.Address)
				.OrderBy(x => x.Product)
				.ThenBy(x => x.Exp)
				.ToList();
			foreach (var item in items.Where(x => x.AddressName == null))
				item.AddressName = item.Address?.Name;
			return items;
		}

		// The ledger of the current lot, oldest first, with the names of the users who wrote it.
		public List<StockAction> LoadStockActions(IStatelessSession s)
		{
			var stock = CurrentStock.Value;
			if (stock == null)
				return new List<StockAction>();
			var actions = s.Query<StockAction>().Where(x => x.StockId == stock.Id)
				.OrderBy(x => x.ActionDate)
				.ToList();
			var userIds = actions.Where(x => x.UserId != null).Select(x => x.UserId.Value).Distinct().ToArray();
			// All user names are read in one query; an id with no login is left with a null name.
			var users = s.Query<Login>().Where(x => userIds.Contains(x.Id)).ToList().ToDictionary(x => x.Id, x => x.Name);
			foreach (var action in actions.Where(x => x.UserId != null))
				action.UserName = users.TryGetValue(action.UserId.Value, out var name) ? name : null;
			return actions;
		}

		// The marking documents that carry a code of the current lot, described as incoming or outgoing.
		public List<MarkingDocument> LoadMarkingDocs(IStatelessSession s)
		{
			var stock = CurrentStock.Value;
			if (stock == null || !stock.IsMarking)
				return new List<MarkingDocument>();
			var id = stock.Id;
			// Only codes that are not hidden count; with no codes the document query is skipped.
			var codes = s.Query<Sgtin>().Where(x => x.StockId == id && !x.Hidden).Select(x => x.Code).ToList();
			if (codes.Count == 0)
				return new List<MarkingDocument>();
			// Each document appears once, even if it carries several codes of the lot; sorting by
			// date happens in memory.
			var docs = s.Query<MarkingDocumentSgtin>()
				.Where(x => codes.Contains(x.Sgtin))
				.Select(x => x.Doc)
				.Distinct()
				.ToList()
				.OrderBy(x => x.Date)
				.ToList();
			foreach (var doc in docs)
				doc.DocumentDescription = doc.IsIncomeDocument ? "Входящие документы" : "Исходящие документы";
			return docs;
		}

		public async Task ShowDescription()
		{
			if (!CanShowDescription)
				return;
			var catalogId = CurrentCatalog.Value.CatalogId;
			// A null result covers both a catalogue entry with no description and one not found at
			// all, and both give the warning.
			var descriptionId = await Query(s => s.Query<Catalog>()
				.Where(x => x.GuidId == catalogId)
				.Select(x => x.Name.DescriptionId)
				.FirstOrDefault());
			if (descriptionId == null) {
				Manager.Warning("Для товара нет описания");
				return;
			}
			Manager.ShowDialog(new DocModel<ProductDescription>(descriptionId.Value));
		}

		// The card of the current lot with its reserves.
		public Task Open()
		{
			if (!CanOpen)
				return Task.CompletedTask;
			return Dialog(new EditStock(CurrentStock.Value.Id, showReserveInfo: true));
		}

		/// <summary>
		/// Marks the current lot as defective (rejected): it is logged for the server and no longer offered for sale.
		/// </summary>
		public async Task Reject()
		{
			if (!CanReject)
				return;
			var stock = CurrentStock.Value;
			if (!Confirm($"Забраковать товар '{stock.Product}' серии {stock.SerialNumber}?"))
				return;
			var id = stock.Id;
			await Session(s => {
				// The lot is read again by id in this session instead of saving the displayed
				// object; the log row records the field name and its new value.
				var loaded = s.Get<Stock>(id);
				loaded.RejectStatus = RejectStatus.Defective;
				loaded.IsNew = true;
				s.Update(loaded);
				s.Save(new StockLog(id, nameof(Stock.RejectStatus), loaded.RejectStatus));
			});
			// The notice reloads the lists, and CanReject turns false for the lot now that it is
			// defective.
			NotifyDbChanged(typeof(Stock));
		}

		// The codes of the current lot in the stock document of the chosen marking document.
		public Task ShowSgtins()
		{
			var doc = CurrentMarkingDoc.Value;
			if (doc == null || CurrentStock.Value == null)
				return Task.CompletedTask;
			// The waybill's id is used when there is one, otherwise DocumentId, and 0 when both
			// are missing.
			return Dialog(new DocSgtins(doc.Waybill?.Id ?? doc.DocumentId.GetValueOrDefault(), doc.InventoryDocType,
				CurrentStock.Value, doc.DocumentDescription));
		}

		// The chosen marking document or its receipt, shown or kept in the documents folder as the archive does it
		// (BaseViewModel.Open, Save) over a connection of the settings' certificate.
		public Task DocumentOpen() => Exchange((x, doc) => x.Open(doc.Id, doc.Address));
		public Task DocumentSave() => Exchange((x, doc) => x.Save(doc.Id, doc.Address));
		public Task TicketOpen() => Exchange((x, doc) => x.Open(doc.Id, doc.Address, true));
		public Task TicketSave() => Exchange((x, doc) => x.Save(doc.Id, doc.Address, true));

		/// <summary>
		/// The action runs only when InitValidate succeeds; the finally block deactivates the
		/// exchange with close set to true even if the action throws.
		/// </summary>
		private async Task Exchange(Func<HonestSign.BaseViewModel, MarkingDocument, Task> action)
		{
			var doc = CurrentMarkingDoc.Value;
			if (doc == null)
				return;
			var exchange = new HonestSign.BaseViewModel();
			try {
				if (await exchange.InitValidate())
					await action(exchange, doc);
			}
			finally {
				((Caliburn.Micro.IDeactivate)exchange).Deactivate(true);
			}
		}

		// The documents that moved a marking code, typed in full or as its 13-character part.
		public async Task Sgtin()
		{
			var input = new EnterBarcodeManually(null, true);
			await Dialog(input);
			// A cancelled input shows nothing; otherwise the code and its part flag go to the
			// documents dialog.
			if (!input.WasCancelled)
				await Dialog(new ShowSgtinDoc(input.Barcode, input.IsPartOfSgtin));
		}
	}
}
