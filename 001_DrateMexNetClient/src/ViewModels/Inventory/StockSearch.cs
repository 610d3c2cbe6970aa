/*
 * Loads in-stock rows for one address and filters them by mode, flags and search term. It hands
 * the rows the user picks back either through a callback or by closing the window. The constructor
 * sets the flags and expiry window for the chosen mode, then ties LoadItems to a merged stream of
 * reload signals. ItemsQuery runs raw SQL on the session's connection and then adjusts each stock
 * in memory for unavailable Sgtin codes and active promotions; LoadItems narrows that list
 * further. Barcode scans find a row and scroll to it. EnterItem and OK give back the quantity set
 * aside for unavailable codes and clear WasCancelled before closing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Inventory.Bonus;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Parts;
using Caliburn.Micro;
using Common.Tools;
using Dapper;
using NHibernate;
using NHibernate.Linq;
using ReactiveUI;
using Address = DrateMex.Net.Client.Models.Address;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class StockSearch : SlimScreen, ICancelable, IBarcodeAware
	{
		private readonly Address searchAddress;
		private uint supplierId;
		public Guid? CompanyId { get; set; }
		private bool isExistStorageShelfs;
		/// <summary>
		/// LoadItems keeps only stocks whose Status is in this array, so by default only Available
		/// stock is listed; callers can replace the array to widen that.
		/// </summary>
		public StockStatus[] AvailableStatues = {StockStatus.Available,};

		/// <summary>
		/// Fixed at construction; it decides which flags the constructor sets, whether ItemsQuery
		/// adds the reassessment join, and which extra column GetStockVisibility reports.
		/// </summary>
		private Mode mode;
		/// <summary>
		/// When set, EnterItem passes the picked rows here and may keep the window open instead of
		/// closing at once.
		/// </summary>
		private Func<List<Stock>, StockSearch, Task> selectStocks;
		/// <summary>
		/// Consulted only when GroupBy is None; every other grouping derives its rows from
		/// CurrentItem.
		/// </summary>
		public List<Stock> SelectedItems { get; set; } = new List<Stock>();
		public NotifyValue<DateTime?> InventoryDate { get; } = new NotifyValue<DateTime?>();
		public NotifyValue<bool> ShowGrouping { get; } = new NotifyValue<bool>(false);
		public NotifyValue<bool> ShowExp { get; } = new NotifyValue<bool>(false);
		public NotifyValue<bool> IsWriteOffDoc { get; } = new NotifyValue<bool>(false);
		public NotifyValue<bool> IsDisplacementDocs { get; } = new NotifyValue<bool>(false);
		public NotifyValue<bool> ShowSearch { get; } = new NotifyValue<bool>(true);
		public NotifyValue<bool> ShowInventoryDate { get; } = new NotifyValue<bool>(false);
		public NotifyValue<Grouping> GroupBy { get; } = new NotifyValue<Grouping>(Grouping.None);

		public enum Mode
		{
			General,
			Reassesment,
			Inventory,
			WriteoffDoc,
			DisplacementDocs,
			ShippngDoc,
		}

		public enum Grouping
		{
			[Description("Без группировки")]
			None,
			[Description("Продукт")]
			Product,
			[Description("Серия")]
			Seria,
			[Description("Алфавитный указатель")]
			Alphabet,
			[Description("Места хранения")]
			StorageShelf,
		}

		public StockSearch(Address address,
			string term = "",
			Mode mode = Mode.General,
			bool isExistStorageShelfs = false,
			Func<List<Stock>, StockSearch, Task> onSelectStock = null)
		{
			this.mode = mode;
			this.isExistStorageShelfs = isExistStorageShelfs;
			this.selectStocks = onSelectStock;
			DisplayName = "Поиск товара по названию";
			searchAddress = address;
			switch (mode) {
				case Mode.Inventory:
					ShowGrouping.Value = true;
					ShowInventoryDate.Value = true;
					break;
				case Mode.Reassesment:
					ShowGrouping.Value = true;
					ShowExp.Value = true;
					// For example, if today is 15 March, the window runs from 15 February to 15
					// May, and LoadItems includes stock expiring at any time on 15 May.
					ExpBegin.Value = DateTime.Today.AddMonths(-1);
					ExpEnd.Value = ExpBegin.Value.AddMonths(3);
					break;
				case Mode.WriteoffDoc:
					ExpBegin.Value = DateTime.Today.AddMonths(-1);
					ExpEnd.Value = ExpBegin.Value.AddMonths(3);
					IsWriteOffDoc.Value = true;
					break;
				case Mode.DisplacementDocs:
					IsDisplacementDocs.Value = true;
					break;
			}

			SearchBehavior = new SearchBehavior(this);
			SearchBehavior.ActiveSearchTerm.Value = term;
			SearchBehavior.SearchText.Value = term;
			// The window counts as cancelled until EnterItem or OK confirms a choice.
			WasCancelled = true;
			TrackDb(typeof(Stock));

			// Any of these signals reruns LoadItems on the database: a "reload" bus message, a stock
			// table change, the overdue flags or the inventory date. The search term is throttled
			// so typing does not start a query per keystroke.
			Observable.Merge(Bus.Listen<string>("reload").Cast<object>(),
					DbReloadToken)
				.Merge(IsNotOverdue.Changed())
				.Merge(IsOverdue.Changed())
				.Merge(InventoryDate.Changed())
				.Merge(SearchBehavior.ActiveSearchTerm.Changed().Throttle(Consts.TextInputLoadTimeout, UiScheduler))
				.SelectMany(_ => RxQuery(IsAsyncOperationInProgress, LoadItems))
				.Subscribe(Items, CloseCancellation.Token);
		}

		public IQueryable<Stock> ItemsQuery(IStatelessSession s)
		{
			// These fragments stay empty outside Reassesment mode. In that mode they join stock
			// actions of type 1 with the reassessment label, expose their date as ReassesmentDate
			// and limit rows to Status 0.
			var reassessment = new StringBuilder("");
			var reassessmentField = new StringBuilder("");
			var reassessmentCondition = new StringBuilder("");
			if (mode == Mode.Reassesment) {
				reassessment.Append("  LEFT JOIN stockactions sa ON sa.StockId = st.Id AND sa.ActionType = 1 AND sa.DisplayDoc = 'Переоценка' ");
				reassessmentField.Append(",  sa.ActionDate AS ReassesmentDate");
				reassessmentCondition.Append(" AND st.Status = 0 ");
			}
			// Reads visible stock with positive quantity at the screen's address; the address id
			// and the mode fragments are placed straight into the text. A stock_promotions row
			// joins only when st.PromotionId and sp.promotion_name are both null or both non-null.
			var query = $@"
select
st.Id,
st.IsNew,
st.Hidden,
st.Status,
st.WaybillNumber,
st.LegacyWaybillId,
st.WaybillGuidId {" AS "} WaybillId,
st.returned AS ReturnedToSupplier,
st.Country,
st.CountryCode,
st.Unit,
st.Category,		
st.RegionCert,		
st.InitQuantity,		
st.Quantity,
st.Unpacked,
st.reserved_quantity {" AS "} ReservedQuantity,
st.wait_confirm_sgtin_quantity {" AS "} WaitConfirmSgtinQuantity,
st.IsOverdue,
st.PromotionId,				
st.StorageShelf,		
st.ShopWindow,		
st.Gtin,
st.shipper_id AS ShipperId,		
st.RetailCost,
st.RetailMarkup,
st.inventory_date {" AS "} InventoryDate,
st.is_strict_marking {" AS "} IsStrictMarking,
st.DocumentDate,
st.RejectStatus,
st.RejectId,				
st.InternetOrderId,		
st.InternetOrderDate,		
st.InternetOrderPhone,		
st.InternetOrderSum,		
st.control_batch AS ControlBatch,
st.WaybillLineGuidId AS WaybillLineId,
st.Barcode,
st.Product,
st.ProductGuidId,
st.CatalogGuidId,
st.Producer,
st.ProducerId,
st.SerialNumber,			
st.Certificates,		
st.ProducerCost,
st.RegistryCost,
st.SupplierCost,
st.SupplierCostWithoutNds,
st.SupplierPriceMarkup,		
st.VitallyImportant,
st.SupplyQuantity,
st.Exp,		
st.Period,		
st.Nds,
st.NdsAmount,		
st.SupplierId AS SupplierId,
st.SupplierFullName {" AS "} SupplierFullName,
st.company_id {" AS "} CompanyId,
st.Multiplicity,
st.date_of_manufacture {" AS "} DateOfManufacture,
st.kat_mark,
wb.DownloadId AS WaybillNumberDoc,
mp.promotion_type AS PromotionType
{reassessmentField}
FROM stocks st
left Join waybills wb on st.WaybillGuidId = wb.Id
LEFT JOIN stock_promotions sp ON sp.stock_id = st.Id AND NOT (st.PromotionId IS NULL XOR sp.promotion_name IS NULL)
LEFT JOIN mpromotions mp on mp.id = sp.promotion_id
{reassessment} 
WHERE st.Quantity > 0 AND st.Hidden = 0
{" AND st.AddressId = "}{searchAddress.Id}{reassessmentCondition}";

			// Dapper maps each column to the Stock property of the same name; the parameter object
			// is empty because every value is already in the SQL text. The query does not load the
			// address, so each row gets the screen's Address object.
			var items = s.Connection.Query<Stock>(query, new {}).ToList();
			items.Each(x => x.Address = searchAddress);

			var promotions = s.Query<StockPromotion>();
			var mpromotions = s.Query<MPromotion>();

			// Only promotions that have begun and have not yet ended count. They
			// are grouped by stock so each stock looks up all its active promotions at once.
			var stockPromotionsInfo = promotions.Join(mpromotions, i => (uint)i.PromotionId, i => i.Id,
				(stockPromotions, mpromotions) => new {stockPromotions, mpromotions})
				.Where(x => x.stockPromotions.PromotionBegin <= DateTime.Now && x.stockPromotions.PromotionEnd > DateTime.Now)
				.GroupBy(x => x.stockPromotions.StockId)
				.ToDictionary(x => x.Key);
			// Ids of the loaded rows, used to limit the Sgtin query to these stocks.
			var stocksIds = items.Select(x => x.Id).ToList();


			// Only codes flagged IsNotAvailable count; grouping by StockId lets each stock find
			// its codes with one lookup.
			var listSgtins = s.Query<Models.HonestSign.Sgtin>().Where(s => stocksIds.Contains((Guid)s.StockId) && s.IsNotAvailable).ToList();
			var stoksSgtins = listSgtins.GroupBy(x => x.StockId).ToDictionary(x => x.Key);

			foreach (var stock in items) {
				// The count of unavailable codes is kept in TempWaitConfirmSgtinQuantity and moved
				// from Quantity to WaitConfirmSgtinQuantity. For example, Quantity 10, WaitConfirm
				// 1 and 3 codes give Temp 3, WaitConfirm 4 and Quantity 7. EnterItem and OK move
				// it back for the rows they return.
				if (stoksSgtins != null && stoksSgtins.TryGetValue(stock.Id, out var stockSgtins)) {
					stock.TempWaitConfirmSgtinQuantity = stockSgtins.Count();
					stock.WaitConfirmSgtinQuantity += stockSgtins.Count();
					stock.Quantity -= stockSgtins.Count();
				}

				// A stock with any active promotion is marked. A USTM type takes precedence over a
				// matrix type, so at most one of IsUstm and IsBnOm is set.
				if (stockPromotionsInfo.TryGetValue(stock.Id, out var promotionNames)) {
					stock.IsMarketingPromotions = true;
					if (promotionNames.Any(x => x.mpromotions.HasMarketingTypesUSTM)) {
						stock.IsUstm = true;
					} else if (promotionNames.Any(x => x.mpromotions.HasMarketingTypeMatrix)) {
						stock.IsBnOm = true;
					}

					var otherPromotions = promotionNames.Where(x => x.mpromotions.HasMarketingTypesAnother);
					// Последний по дате начала, для отображения
					if (otherPromotions.Any()) {
						stock.PromotionName = otherPromotions.OrderByDescending(x => x.stockPromotions.PromotionBegin).First().mpromotions.PromotionType.GetDescription();
					} else {
						// With no promotion of the other kind, the active promotion that began
						// last, of any kind, supplies the name.
						stock.PromotionName = promotionNames.OrderByDescending(x => x.stockPromotions.PromotionBegin).First().mpromotions.PromotionType.GetDescription();
					}
				}
			}

			// The rows are already in memory, so every filter LoadItems adds runs as LINQ to
			// objects on these same Stock instances.
			return items.AsQueryable();
		}

		/// <summary>
		/// The pattern is not anchored, so any term containing a run of five to ten digits matches.
		/// LoadItems tries it only after the barcode check fails.
		/// </summary>
		public static Regex IsWaybillId = new Regex("\\d{5,10}", RegexOptions.Compiled);

		/// <summary>
		/// Delegates with an empty term and General mode, then limits LoadItems to this supplier;
		/// Load later adds the supplier's name to the title.
		/// </summary>
		public StockSearch(uint supplierId, Address address)
				: this(address, onSelectStock:null)
		{
			DisplayName = "Поиск товара по поставщику";
			this.supplierId = supplierId;
		}

		/// <summary>
		/// The interface method returns void, so the task from the async overload is passed to
		/// ProcessResult instead of being awaited.
		/// </summary>
		void IBarcodeAware.BarcodeScanned(string barcode)
		{
			BarcodeScanned(barcode).ProcessResult();
		}

		/// <summary>
		/// An Sgtin code is looked up in the database and then among the loaded rows; a miss at
		/// either step throws the same EndUserException. Any other code matches the first loaded
		/// row with an equal Barcode, and no match does nothing.
		/// </summary>
		public async Task BarcodeScanned(string barcode)
		{
			Stock currentStock = null;
			if (SgtinAction.IsMatchSgtin(barcode)) {
				var sgtin = await Query(s => s.Query<Models.HonestSign.Sgtin>().Where(x => x.Code == barcode).FirstOrDefault());
				if (sgtin == null) {
					throw new EndUserException("Не удалось обнаружить остаток по КИЗу");
				}

				currentStock = Items.Value.FirstOrDefault(x => x.Id == sgtin.StockId);
				if (currentStock == null) {
					throw new EndUserException("Не удалось обнаружить остаток по КИЗу");
				}

				if (currentStock != null) {
					currentStock.SgtinBarcodeScanned = barcode;
				}
			} else {
				currentStock = Items.Value.FirstOrDefault(x => x.Barcode == barcode);
			}

			if (currentStock != null) {
				ScrollLineViewFirstRow(currentStock);
			}
		}

		/// <summary>
		/// Scrolling to the end first means ScrollIntoView then moves up to the row, so it appears
		/// at the top of the grid. CurrentItem is set even when there is no view or grid.
		/// </summary>
		private void ScrollLineViewFirstRow(Stock line)
		{
			var view = (Window)GetView();
			var grid = view?.Descendants<DataGrid2>().FirstOrDefault(x => x.Name == "Items");
			if (grid != null) {
				grid.TryScrollToEnd();
				grid.ScrollIntoView(line);
			}

			CurrentItem.Value = line;
		}

		/// <summary>
		/// A supplier id wins over a company id. If the record is missing, the name is null and the
		/// title ends with just the prefix.
		/// </summary>
		public override async Task Load()
		{
			if (supplierId > 0) {
				DisplayName = "Поиск товара по поставщику " + await Query(s => s.Get<Supplier>(supplierId)?.Name);
			}
			else if (CompanyId != null && CompanyId != Guid.Empty)
			{
				DisplayName = "Поиск товара по собственному контрагенту " +
				              await Query(s => s.Get<Models.Inventory.Company>(CompanyId)?.Name);
			}
		}

		public bool HideInternetOrder { get; set; }
		public bool WasCancelled { get; private set; }
		public DateTime? Begin { get; set; }
		public DateTime? End { get; set; }
		public Guid? WaybillId { get; set; }
		public SearchBehavior SearchBehavior { get; set; }
		public NotifyValue<Stock> CurrentItem { get; set; }
		public NotifyValue<List<Stock>> Items { get; set; }
		public NotifyValue<bool> IsNotOverdue { get; set; }
		public NotifyValue<bool> IsOverdue { get; set; }
		public NotifyValue<DateTime> ExpBegin { get; set; }
		public NotifyValue<DateTime> ExpEnd { get; set; }

		/// <summary>
		/// Does nothing without a current row, and refuses storage-shelf grouping when no shelves
		/// exist.
		/// </summary>
		public void EnterItem()
		{
			if (CurrentItem.Value == null) {
				return;
			}

			if (this.GroupBy.Value == Grouping.StorageShelf && !this.isExistStorageShelfs) {
				Manager.Warning("Проведение инвентаризации по местам хранения невозможно, так как не создано ни одного места хранения.");
				return;
			}

			if (this.selectStocks != null) {
				// The callback is not awaited. The picked rows get their stored quantities back
				// first. If the user chooses to continue, the window stays open for more picks.
				var selected = GetSelectedStocks();
				foreach (var stock in selected) {
					stock.WaitConfirmSgtinQuantity -= stock.TempWaitConfirmSgtinQuantity;
					stock.Quantity += stock.TempWaitConfirmSgtinQuantity;
					stock.TempWaitConfirmSgtinQuantity = 0;
				}
				selectStocks(selected, this).LogResult();
				if (this.Confirm("Продолжить выбор препаратов?")) {
					return;
				}
			}

			// This point is reached without a callback, or when the user declines to go on
			// picking. Only the current row's quantities are restored before the window closes as
			// not cancelled.
			CurrentItem.Value.WaitConfirmSgtinQuantity -= CurrentItem.Value.TempWaitConfirmSgtinQuantity;
			CurrentItem.Value.Quantity += CurrentItem.Value.TempWaitConfirmSgtinQuantity;
			WasCancelled = false;

			TryClose();
		}

		/// <summary>
		/// With grouping, every loaded row that shares the current row's key is returned. For
		/// example, Seria with current serial A1 gives all rows with serial A1. A current row is
		/// required here, which EnterItem checks first.
		/// </summary>
		public List<Stock> GetSelectedStocks()
		{
			var current = CurrentItem.Value;
			switch (GroupBy.Value) {
				case Grouping.None:
					return SelectedItems.Count > 0 ? SelectedItems : new List<Stock> {current};
				case Grouping.Product:
					return Items.Value.Where(x => x.Product == current.Product).ToList();
				case Grouping.Seria:
					return Items.Value.Where(x => x.SerialNumber == current.SerialNumber).ToList();
				case Grouping.Alphabet:
					return Items.Value.Where(x => x.AlphabetIndex == current.AlphabetIndex).ToList();
				case Grouping.StorageShelf:
					return Items.Value.Where(x => x.StorageShelf == current.StorageShelf).ToList();
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Names of the Stock properties the view shows: six base columns plus one extra in
		/// Inventory or Reassesment mode.
		/// </summary>
		public HashSet<string> GetStockVisibility()
		{
			var result = new HashSet<string>(new [] {
				"Barcode", "Product", "Exp", "DisplayedQuantity", "ReservedQuantity", "RetailCost"
			});
			if (mode == Mode.Inventory) {
				result.Add("InventoryDate");
			}
			if (mode == Mode.Reassesment) {
				result.Add("ReassesmentDate");
			}
			return result;
		}

		/// <summary>
		/// Acts only on rows whose Selected flag is set. With none selected, the window stays open
		/// and WasCancelled stays true.
		/// </summary>
		public void OK()
		{
			var stocks = Items.Value.Where(x => x.Selected);
			if (stocks.Any()) {
				foreach (var stock in stocks) {
					stock.WaitConfirmSgtinQuantity -= stock.TempWaitConfirmSgtinQuantity;
					stock.Quantity += stock.TempWaitConfirmSgtinQuantity;
					WasCancelled = false;
				}

				TryClose();
			}
		}

		public void Close()
		{
			TryClose();
		}

		/// <summary>
		/// Filters apply in order: status and product, company (only stock with no supplier),
		/// supplier, internet orders, document range, search term, inventory date and then expiry.
		/// </summary>
		private List<Stock> LoadItems(IStatelessSession s)
		{
			var query = ItemsQuery(s)
				.Where(x => AvailableStatues.Contains(x.Status) && x.Product != null);

			if (CompanyId != null && CompanyId != Guid.Empty)
			{
				query = query.Where(x => x.SupplierId == null && x.CompanyId == CompanyId);
			}

			if (supplierId > 0) {
				query = query.Where(x => x.SupplierId == supplierId);
			}

			if (HideInternetOrder) {
				query = query.Where(x => x.InternetOrderId == null);
			}

			// Both ends are required. A waybill id replaces the date test, and End counts as a
			// whole day: Begin 1 March and End 3 March include 3 March 23:59.
			if (Begin != null && End != null) {
				if (WaybillId != null) {
					query = query.Where(x => x.WaybillId == WaybillId);
				}
				else {
					query = query.Where(x => x.DocumentDate >= Begin && x.DocumentDate < ((DateTime)End).AddDays(1));
				}
			}

			// An Sgtin term skips every filter above and returns Stock.SearchBySgtins directly.
			// Otherwise the barcode test comes before the waybill-number test, and any other term
			// is a case-insensitive substring match on Product.
			var activeTerm = SearchBehavior.ActiveSearchTerm.Value;
			if (!string.IsNullOrEmpty(activeTerm)) {
				if (SgtinAction.IsMatchSgtin(activeTerm)) {
					// Это КИЗ
					var list = Stock.SearchBySgtins(s, activeTerm).ToList();
					return list;
				}
				else if (Util.IsValidBarCode(activeTerm)) {
					query = query.Where(x => x.Barcode == activeTerm);
				}
				else if (IsWaybillId.IsMatch(activeTerm)) {
					query = query.Where(x => x.WaybillNumber == activeTerm);
				}
				else {
					query = query.Where(x => x.Product.ToLower().Contains((activeTerm.ToLower())));
				}
			}

			// Keeps rows never inventoried or last inventoried before the chosen date.
			if (InventoryDate.Value != null) {
				var date = InventoryDate.Value.Value;
				query = query.Where(x => x.InventoryDate == null
					|| x.InventoryDate < date);
			}

			// These are the same objects ItemsQuery returned, so IsOverdue is recomputed from Exp
			// against the current time on them, replacing the value read from SQL, before the
			// later filters read it.
			query.ToList()
				.ForEach(x => {
					x.IsOverdue = x.Exp.HasValue && x.Exp.Value < DateTime.Now;
				});
			// Outside expiry mode, or with neither flag set, only the overdue flag can narrow the
			// list, which is sorted by product and then retail cost.
			if (!ShowExp.Value || (!IsOverdue && !IsNotOverdue)) {
				return query.Where(x => !IsOverdue || (IsOverdue && x.IsOverdue))
					.OrderBy(x => x.Product)
					.ThenBy(x => x.RetailCost)
					.ToList();
			}

			// In expiry mode with a flag set, rows must expire between ExpBegin and the end of the
			// ExpEnd day. They are sorted by expiry then product, and each set flag narrows the
			// result further.
			var result = query.Where(x => x.Exp >= ExpBegin.Value && x.Exp < ExpEnd.Value.AddDays(1))
				.OrderBy(x => x.Exp)
				.ThenBy(x => x.Product)
				.ToList();
			if (IsOverdue) {
				result = result.Where(x => x.IsOverdue).ToList();
			}

			if (IsNotOverdue) {
				result = result.Where(x => !x.IsOverdue).ToList();
			}

			return result;
		}
    }
}
