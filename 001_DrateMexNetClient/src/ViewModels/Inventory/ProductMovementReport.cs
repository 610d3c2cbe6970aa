/*
 * Builds a product movement report for a date range, filtered by delivery addresses, suppliers and
 * producers. GetData turns the filters into an SQL condition, posts it to the "Report" endpoint
 * and keeps the returned rows in OriginalItems. It then groups those rows into Catalogs, one per
 * CatalogGuidId and Multiplicy, each with precomputed per-address totals. Picking a catalog, after
 * a throttle, fills GoodsAddresses, which auto-selects the first address; that in turn fills Items
 * with per-movement rows. Load fills the supplier and producer filter lists, and ExportExcel hands
 * the rows of the checked catalogs and addresses to GoodsReport3Command.
 */
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Offers;
using DrateMex.Net.Client.ViewModels.Parts;
using DrateMex.Contract;
using Caliburn.Micro;
using Common.Tools;
using Dapper;
using NHibernate.Linq;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows.Forms.VisualStyles;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class ProductMovementReport : SlimScreen, IPrintable
	{
		/// <summary>
		/// Товары, для которых сделана выборка
		/// </summary>
		public NotifyValue<List<ProductMovementRow>> Items { get; set; }
		public NotifyValue<ProductMovementRow> CurrentItem { get; set; }
		public NotifyValue<DateTime> Begin { get; set; }
		public NotifyValue<DateTime> End { get; set; }
		/// <summary>
		/// Holds two kinds of entries: Supplier, with an Id, for stocks linked to the Suppliers
		/// table, and SimpleSupplier, known only by FullName, for stocks whose SupplierId is null.
		/// Every filter method here branches on the runtime type of Item.
		/// </summary>
		public NotifyValue<IList<Selectable<object>>> Suppliers { get; set; }
		public NotifyValue<IList<Selectable<Producer>>> Producers { get; set; }
		/// <summary>
		/// Only read by ExportExcel, which copies it into the export settings.
		/// </summary>
		public NotifyValue<GoodsReportDetailsType> DetailsType { get; set; }
		/// <summary>
		/// Все выбранные движения, по которым сформирован отчет
		/// </summary>
		public List<ProductMovementRow> OriginalItems { get; set; }
		/// <summary>
		/// Товары для которых можно выбирать разные адреса
		/// </summary>
		public NotifyValue<List<ProductMovementCatalog>> Catalogs { get; set; }
		/// <summary>
		/// Each change of the current catalog starts the throttled address load set up in the
		/// constructor.
		/// </summary>
		public NotifyValue<ProductMovementCatalog> CurrentCatalog { get; set; }
		/// <summary>
		/// Доступные адреса, для текущего товара
		/// </summary>
		public NotifyValue<List<ProductMovementAddress>> GoodsAddresses { get; set; }
		/// <summary>
		/// Each change of the current address starts the throttled item load set up in the
		/// constructor.
		/// </summary>
		public NotifyValue<ProductMovementAddress> CurrentGoodsAddress { get; set; }
		public QuickSearch<ProductMovementCatalog> CatalogsSearch { get; }
		/// <summary>
		/// Recomputed in OnAddressesLoaded from whether the current catalog has a DescriptionId.
		/// </summary>
		public NotifyValue<bool> CanShowDescription { get; set; }

		public ProductMovementReport()
		{
			DisplayName = "Движение товара";
			// By default the range starts three months before today and ends today; GetFilter adds
			// a day to End, so the end date counts as a whole day.
			Begin = new NotifyValue<DateTime>(DateTime.Today.AddMonths(-3));
			End = new NotifyValue<DateTime>(DateTime.Today);
			Suppliers.Value = new List<Selectable<object>>();
			Producers.Value = new List<Selectable<Producer>>();
			// Type-ahead search that jumps to the first catalog whose name starts with the typed
			// text, ignoring case under the current culture.
			CatalogsSearch = new QuickSearch<ProductMovementCatalog>(UiScheduler,
				v => Catalogs.Value.FirstOrDefault(n => n.Catalog.StartsWith(v, StringComparison.CurrentCultureIgnoreCase)),
				c => CurrentCatalog.Value = c);
			// Throttle waits for Consts.ScrollLoadTimeout without further changes, so fast
			// scrolling through catalogs triggers one load. The subscription ends through
			// CloseCancellation when the screen closes.
			CurrentCatalog.Throttle(Consts.ScrollLoadTimeout, UiScheduler)
				.SelectMany(_ => RxQuery(LoadAddresses))
				.Subscribe(OnAddressesLoaded, CloseCancellation.Token);
			// A new address list always selects its first entry, or null when the list is null or
			// empty. This chains a catalog change on to the item load.
			GoodsAddresses.Subscribe(x => CurrentGoodsAddress.Value = x?.FirstOrDefault());
			CurrentGoodsAddress.Throttle(Consts.ScrollLoadTimeout, UiScheduler)
				.SelectMany(_ => RxQuery(LoadItems))
				.Subscribe(Items, CloseCancellation.Token);
		}

		/// <summary>
		/// Rebuilds both filter lists from the suppliers and producers present in Stocks, keeping
		/// the user's earlier deselections across reloads.
		/// </summary>
		public override async Task Load()
		{
			Suppliers.Value = await Query(s => {
				// Captures what was selected before the reload, so it can be reapplied to the
				// fresh items.
				var supplierIds = new List<uint>();
				var supplierNames = new List<string>();
				if (Suppliers.HasValue) {
					supplierIds = Suppliers.Value.Where(x => x.IsSelected && x.Item is Supplier)
						.Select(x => ((Supplier)x.Item).Id)
						.ToList();
					supplierNames = Suppliers.Value.Where(x => x.IsSelected && x.Item is SimpleSupplier)
						.Select(x =>((SimpleSupplier)x.Item).FullName)
						.ToList();
				}

				var suppliers = new List<object>();
				// Suppliers that have a row in Suppliers come first, followed by names taken from
				// stocks without a SupplierId.
				suppliers.AddRange(s.Connection.Query<Supplier>(@"select distinct ss.* from Stocks s
inner join Suppliers ss on ss.id = s.SupplierId
order by ss.FullName").ToList());
				suppliers.AddRange(s.Connection.Query<SimpleSupplier>(@"select distinct s.SupplierFullName as FullName from Stocks s
where s.SupplierId is null
order by s.SupplierFullName").ToList());

				var supplierItems = suppliers
					.Select(x => new Selectable<object>(x)).ToList();
				// Reapplies the old selection only if something was unchecked before; equal counts
				// mean every entry was checked. For example, if 3 of 5 were checked, any new item
				// outside those 3, including a newly appeared supplier, is cleared. On the first
				// load the list is empty, 0 equals 0, and the step is skipped.
				if (Suppliers.HasValue && supplierIds.Count + supplierNames.Count != Suppliers.Value.Count) {
					foreach (var supplierItem in supplierItems) {
						if (supplierItem.Item is Supplier && !supplierIds.Contains(((Supplier)supplierItem.Item).Id)) {
							supplierItem.IsSelected = false;
						}
						if (supplierItem.Item is SimpleSupplier && !supplierNames.Contains(((SimpleSupplier)supplierItem.Item).FullName)) {
							supplierItem.IsSelected = false;
						}
					}
				}
				return supplierItems;
			});
			Producers.Value = await Query(s => {
				var producerIds = new List<uint>();
				if (Producers.HasValue) {
					producerIds = Producers.Value.Where(x => x.IsSelected && x.Item != null)
						.Select(x => x.Item.Id)
						.ToList();
				}

				var producers = new List<Producer>();
				producers.AddRange(s.Connection.Query<Producer>(@"select distinct p.* from Producers p
inner join Stocks s on s.ProducerId = p.Id
order by p.Name").ToList());

				var producerItems = producers
					.Select(x => new Selectable<Producer>(x)).ToList();
				// Same restore rule as for suppliers, matched by producer Id.
				if (Producers.HasValue && producerIds.Count != Producers.Value.Count) {
					foreach (var producerItem in producerItems) {
						if (!producerIds.Contains(producerItem.Item.Id)) {
							producerItem.IsSelected = false;
						}
					}
				}
				return producerItems;
			});
		}

		/// <summary>
		/// Adds its values to the caller's dictionary and returns conditions on the Stocks alias s
		/// for the caller to join with " and ". Because Add throws on a duplicate key, each call
		/// needs a fresh dictionary. Begin and end are passed only as parameters; no returned
		/// condition refers to them.
		/// </summary>
		public List<string> GetFilter(Dictionary<string, object> parameters)
		{
			parameters.Add("begin", Begin.Value);
			// One day is added so the whole end day falls before the bound: an End of the 10th
			// gives midnight of the 11th.
			parameters.Add("end", End.Value.AddDays(1));
			parameters.Add("addresses", Addresses.Select(a => a.Id).ToArray());
			var conditions = new List<string>();
			// The address condition is always added, so the returned list is never empty.
			conditions.Add("s.AddressId in @addresses");
			var supplierCondition = GetSupplierCondition(parameters);
			if (!string.IsNullOrEmpty(supplierCondition)) {
				conditions.Add(supplierCondition);
			}
			// A producer restriction is added only when at least one producer is unchecked.
			if (!Producers.Value.All(x => x.IsSelected)) {
				var producerIds = Producers.Value.Where(x => x.IsSelected).Select(x => x.Item.Id).ToArray();
				parameters.Add("producerIds", producerIds);
				conditions.Add("s.ProducerId in @producerIds");
			}
			return conditions;
		}

		/// <summary>
		/// Адреса доставки для выбранных товаров
		/// </summary>
		public List<ProductMovementAddress> LoadAddresses(NHibernate.IStatelessSession session)
		{
			if (OriginalItems == null || !OriginalItems.Any()) {
				return new List<ProductMovementAddress>();
			}
			var catalog = CurrentCatalog.Value;
			if (catalog == null) {
				return new List<ProductMovementAddress>();
			}
			if (catalog.Addresses == null) {
				// Hidden rows are left out of the quantities and multiplicities. EndQuantity,
				// however, counts each StockId once, from its first row, hidden or not. For
				// example, two rows of one stock, each with EndQuantity 5, add 5, not 10.
				catalog.Addresses = OriginalItems.Where(x => x.CatalogGuidId == catalog.CatalogGuidId && x.Multiplicy == catalog.Multiplicy).GroupBy(x => new {x.AddressId, x.Multiplicy})
					.Select(x => new ProductMovementAddress {
						AddressId = x.Key.AddressId,
						InMultiplicy = x.Where(a => !a.IsHidden).Select(y => y.InMultiplicy).MaxOrDefault(),
						OutMultiplicy = x.Where(b => !b.IsHidden).Select(y => y.OutMultiplicy).MaxOrDefault(),
						Address = x.Select(y => y.Address).MaxOrDefault(),
						CatalogGuidId = x.Select(y => y.CatalogGuidId).MaxOrDefault(),
						Catalog = x.Select(y => y.Catalog).MaxOrDefault(),
						DescriptionId = x.Select(y => y.DescriptionId).MaxOrDefault(),
						InQuantity = x.Where(c => !c.IsHidden).Sum(y => y.InQuantity),
						OutQuantity = x.Where(d => !d.IsHidden).Sum(y => y.OutQuantity),
						EndQuantity = x.GroupBy(y => y.StockId).Sum(y => y.First().EndQuantity),
						Selected = false
					}).ToList();
			}
			// Sets GoodsAddresses here as well as returning the list; OnAddressesLoaded then
			// assigns the same list again.
			GoodsAddresses.Value = catalog.Addresses;
			return GoodsAddresses.Value;
		}

		/// <summary>
		/// Товары для выбранных адресов
		/// </summary>
		public List<ProductMovementRow> LoadItems(NHibernate.IStatelessSession session)
		{
			if (OriginalItems == null || !OriginalItems.Any()) {
				return new List<ProductMovementRow>();
			}

			var catalog = CurrentCatalog.Value;
			if (catalog == null) {
				return new List<ProductMovementRow>();
			}

			var address = CurrentGoodsAddress.Value;
			if (address == null) {
				return new List<ProductMovementRow>();
			}

			// Assigns Items directly, and the constructor's subscription assigns the returned list
			// again.
			Items.Value = OriginalItems.Where(x => !x.IsHidden && x.ActionDate != null)
				.Where(x => x.CatalogGuidId == catalog.CatalogGuidId && x.Multiplicy == catalog.Multiplicy)
				.Where(x => x.AddressId == address.AddressId)
				.GroupBy(x => new {x.ActionDate, x.Doc, x.StockId, x.Multiplicy,x.PartyDoc, x.Party}).Select(x => new ProductMovementRow {
					DocAndActionDate = $"дата движения: {x.Key.ActionDate:dd.MM.yy}, документ движения: {x.Key.Doc}",
					AddressId = x.Max(y => y.AddressId),
					Address = x.Max(y => y.Address),
					CatalogGuidId = x.Max(y => y.CatalogGuidId),
					Catalog = x.Max(y => y.Catalog),
					InMultiplicy = x.Max(y => y.InMultiplicy),
					OutMultiplicy = x.Max(y => y.OutMultiplicy),
					DescriptionId = x.Max(y => y.DescriptionId),
					InQuantity = x.Sum(y => y.InQuantity),
					OutQuantity = x.Sum(y => y.OutQuantity),
					EndQuantity = x.GroupBy(y => y.StockId).Sum(y => y.First().EndQuantity),
					SupplierCost = x.Max(y => y.SupplierCost),
					RetailCost = x.Max(y => y.RetailCost),
					DiscountSum = x.Max(y => y.DiscountSum),
					WaybillNumber = x.Max(y => y.WaybillNumber),
					Period = x.Max(y => y.Period),
					SerialNumber = x.Max(y => y.SerialNumber),
					Selected = false,
				}).ToList();

			return Items.Value;
		}

		public void ShowDescription()
		{
			// Returns quietly when descriptions are disabled for the current catalog or it has no
			// DescriptionId.
			if (!CanShowDescription || CurrentCatalog.Value?.DescriptionId == null) {
				return;
			}

			Manager.ShowDialog(new DocModel<ProductDescription>(CurrentCatalog.Value.DescriptionId.Value));
		}

		public void ShowCatalog()
		{
			// Offers belong to ordering, which is not part of this program: IsOrderEnabled stays false, so
			// nothing opens.
			if (!(bool)Shell?.IsOrderEnabled) {
				return;
			}
			if (CurrentCatalog.Value == null) {
				return;
			}
			// Opens the offers screen for the current catalog's CatalogGuidId inside the shell.
			var vm = new CatalogOfferViewModel(CurrentCatalog.Value.CatalogGuidId);
			Shell.Navigate(vm);
		}

		public async Task GetData()
		{
			// Raises the busy level, and the finally block lowers it again, even when the request
			// fails or is cancelled.
			IsAsyncOperationInProgress.Level++;
			try {
				var parameters = new Dictionary<string, object>();
				var conditions = GetFilter(parameters);
				string query = "";
				if (conditions.Any()) {
					// Since GetFilter always returns the address condition, the query always
					// starts with "where".
					query += "where " + conditions.Implode(" and ");
				}

				var request = new ReportRequest(query, parameters);
				using (var client = await GetHttpClient()) {
					var responce = await Wait("Report", client, client.PostAsJsonAsync("Report", request, CloseCancellation.Token));
					var items = await responce.Content.ReadAsAsync<List<ProductMovementRow>>();
					// Replaces any earlier result; addresses cached on old catalogs go away with
					// the old Catalogs list.
					OriginalItems = items.ToList();
					// Catalogs whose rows are all hidden are dropped. Address entries are built
					// from all rows of a kept catalog, so an address with only hidden rows still
					// appears, with zero incoming and outgoing quantities.
					Catalogs.Value = OriginalItems.GroupBy(x => new { x.CatalogGuidId, x.Multiplicy })
						.Where(x => x.Where(a => !a.IsHidden).Count() > 0)
						.Select(x => new ProductMovementCatalog {
							CatalogGuidId = x.Key.CatalogGuidId,
							InMultiplicy = x.Where(a => !a.IsHidden).Select(k => k.InMultiplicy).MaxOrDefault(),
							OutMultiplicy = x.Where(a => !a.IsHidden).Select(k => k.OutMultiplicy).MaxOrDefault(),
							Catalog = x.Select(k => k.Catalog).MaxOrDefault(),
							DescriptionId = x.Select(k => k.DescriptionId).MaxOrDefault(),
							InQuantity = x.Where(c => !c.IsHidden).Sum(y => y.InQuantity),
							OutQuantity = x.Where(d => !d.IsHidden).Sum(y => y.OutQuantity),
							EndQuantity = x.GroupBy(y => y.StockId).Sum(y => y.First().EndQuantity),
							Selected = false,
							Addresses = x.GroupBy(r => new {r.AddressId, r.Multiplicy}).Select(r => new ProductMovementAddress {
								AddressId = r.Key.AddressId,
								InMultiplicy = r.Where(e => !e.IsHidden).Select(k => k.InMultiplicy).MaxOrDefault(),
								OutMultiplicy = r.Where(f => !f.IsHidden).Select(k => k.OutMultiplicy).MaxOrDefault(),
								Address = r.Select(k => k.Address).MaxOrDefault(),
								CatalogGuidId = r.Select(k => k.CatalogGuidId).MaxOrDefault(),
								Catalog = r.Select(k => k.Catalog).MaxOrDefault(),
								DescriptionId = r.Select(k => k.DescriptionId).MaxOrDefault(),
								InQuantity = r.Where(g => !g.IsHidden).Sum(k => k.InQuantity),
								OutQuantity = r.Where(h => !h.IsHidden).Sum(k => k.OutQuantity),
								EndQuantity = r.GroupBy(k => k.StockId).Sum(k => k.First().EndQuantity),
								Selected = false,
							}).ToList()
						}).ToList();
				}
			}
			finally {
				IsAsyncOperationInProgress.Level--;
			}
		}

		/// <summary>
		/// Runs as a coroutine of results and stops with a warning when no catalog, or no address
		/// of a checked catalog, is checked.
		/// </summary>
		public IEnumerable<IResult> ExportExcel()
		{
			var selectedCatalogs = Catalogs.Value.Where(x => x.Selected).ToList();
			if (!selectedCatalogs.Any()) {
				yield return MessageResult.Warn("Не отмечены товары в Справочнике товаров");
				yield break;
			}
			// Both lists are deduplicated with ProductMovementAddress.Comparer, and their sizes
			// are compared further down.
			var  allAddresses = selectedCatalogs.SelectMany(c => c.Addresses).Distinct(new ProductMovementAddress.Comparer()).ToList();
			var  selectedAddresses = selectedCatalogs.SelectMany(c => c.Addresses).Where(x => x.Selected).Distinct(new ProductMovementAddress.Comparer()).ToList();
			if (!selectedAddresses.Any()) {
				yield return MessageResult.Warn("Не отмечены адреса в Адресах доставки");
				yield break;
			}
			var settings = new GoodsReport3Settings {
				Begin = Begin.Value,
				End = End.Value,
				DetailsType = DetailsType.Value,
				CatalogIds = selectedCatalogs.Select(x => x.CatalogGuidId).ToArray()
			};
			if (selectedCatalogs.Count < Catalogs.Value.Count) {
				// The header lists catalog names only when some are unchecked, and at most the
				// first 30 of them.
				settings.CatalogNames = selectedCatalogs.Select(x => x.Catalog).Take(30).Implode(", ");
			}
			var parameters = new Dictionary<string, object>();
			var conditions = GetFilter(parameters);
			var dop = conditions.Any() ? " and " + conditions.Implode(" and ") : "";
			// Address ids and names go into the settings only when a subset of the addresses is
			// checked.
			if (selectedAddresses.Count < allAddresses.Count) {
				settings.AddressIds = selectedAddresses.Select(x => x.AddressId).ToArray();
				settings.AddressNames = selectedAddresses.Select(x => x.Address).Implode(", ");
			}
			if (!Suppliers.Value.All(x => x.IsSelected)) {
				var supplierIds = Suppliers.Value.Where(x => x.IsSelected && x.Item is Supplier)
					.Select(x =>((Supplier)x.Item).FullName)
					.Implode(", ");
				var supplierNames = Suppliers.Value.Where(x => x.IsSelected && x.Item is SimpleSupplier)
					.Select(x =>((SimpleSupplier)x.Item).FullName)
					.Implode(", ");
				// The header shows Supplier names first, then the name-only suppliers, separated
				// by a comma when both exist.
				settings.SupplierNamesForHeader = (!string.IsNullOrEmpty(supplierIds) ? supplierIds + ", " : "") + supplierNames;
			}
			if (!Producers.Value.All(x => x.IsSelected)) {
				settings.ProducerNames = Producers.Value.Where(x => x.IsSelected)
					.Select(x => x.Item.Name).Take(30).Implode(", ");
			}
			var originalItems = new List<ProductMovementRow>();
			// Keeps the rows whose catalog and multiplicity match a checked catalog and whose
			// address is checked within that same catalog. Hidden rows are not filtered out here.
			originalItems = OriginalItems.Where(x => Catalogs.Value.Any(y => 
					y.Selected &&
					y.CatalogGuidId == x.CatalogGuidId &&
					y.Multiplicy == x.Multiplicy &&
					y.Addresses.Any(i => i.Selected && i.AddressId == x.AddressId))).ToList();
			var commnand = new GoodsReport3Command(settings, originalItems);
			// The command runs first; OpenResult is yielded next, so it is built only after the
			// coroutine has finished the task and Result is set.
			yield return new TaskResult(commnand.ToTask(Shell.Config));
			yield return new OpenResult(commnand.Result);
		}

		/// <summary>
		/// Returns an empty string when every supplier is checked, so no restriction is added. With
		/// none checked it returns "0 = 1", which matches no row. Otherwise it matches by Id, by
		/// name among stocks with a null SupplierId, or both joined with OR, adding only the
		/// parameters it uses.
		/// </summary>
		private string GetSupplierCondition(Dictionary<string, object> parameters)
		{
			var supplierIds = Suppliers.Value.Where(x => x.IsSelected && x.Item is Supplier)
				.Select(x =>((Supplier)x.Item).Id)
				.ToArray();
			var supplierNames = Suppliers.Value.Where(x => x.IsSelected && x.Item is SimpleSupplier)
				.Select(x =>((SimpleSupplier)x.Item).FullName)
				.ToArray();
			var supplierCondition = "";
			if (!Suppliers.Value.All(x => x.IsSelected)) {
				if (supplierIds.Any() && supplierNames.Any()) {
					supplierCondition = $"(s.SupplierId in @supplierIds or (s.SupplierId is null and s.SupplierFullName in @supplierNames))";
					parameters.Add("supplierIds", supplierIds);
					parameters.Add("supplierNames", supplierNames);
				}
				else if (supplierIds.Any()) {
					supplierCondition = $"s.SupplierId in @supplierIds";
					parameters.Add("supplierIds", supplierIds);
				}
				else if (supplierNames.Any()) {
					supplierCondition = $"(s.SupplierId is null and s.SupplierFullName in @supplierNames)";
					parameters.Add("supplierNames", supplierNames);
				}
				else {
					supplierCondition = "0 = 1";
				}
			}
			return supplierCondition;
		}

		private void OnAddressesLoaded(List<ProductMovementAddress> x)
		{
			GoodsAddresses.Value = x;
			// Enables the description command only when the current catalog has a DescriptionId.
			CanShowDescription.Value = CurrentCatalog.Value?.DescriptionId != null;
		}
	}
}
