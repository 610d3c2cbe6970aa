/*
 * Lets the user pick an in-stock item at the current address, optionally filtered by an exact
 * retail price. Editing the price text or signalling a database reload runs LoadData after a
 * throttle. LoadData builds the stock list: it subtracts unavailable codes, marks active
 * promotions, applies bonuses and flags goods near expiry. The list goes to Items, whose first
 * entry becomes CurrentItem, and each CurrentItem loads its catalog entry into CurrentCatalog.
 * EnterItem sets a default quantity and closes the dialog unless the user declines to sell an
 * expired item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Inventory.Bonus;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Inventory;
using DrateMex.Net.Client.ViewModels.Parts;
using Common.Tools;
using Dapper;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	public class FindByRetailCostDialog : SlimScreenWithAddress, ICancelable, IEditor
	{
		private bool _tryClosed;
		public FindByRetailCostDialog(IList<CheckLine> lines)
		{
			DisplayName = "Поиск товара по цене";
			// Starts as cancelled, so any close other than a successful EnterItem reports
			// cancellation.
			WasCancelled = true;
			Warning = new InlineEditWarning(null);
			Lines = lines;

			Items
				.Throttle(TimeSpan.FromMilliseconds(30), UiScheduler)
				.Subscribe(x => {
					CurrentItem.Value = x?.FirstOrDefault();
				});

			// The load is skipped while App is null, and the subscription ends when
			// CloseCancellation is triggered.
			DbReloadToken
				.Merge(RetailCostStr.Changed())
				.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.Where(_ => App != null)
				.SelectMany(_ => RxQuery(LoadData))
				.Subscribe(Items, CloseCancellation.Token);

			// A null selection publishes a null catalog, which makes ShowDescription do nothing.
			CurrentItem.SelectMany(x => x != null
					? RxQuery(s => s.Query<Catalog>()
						.Fetch(c => c.Name)
						.ThenFetch(n => n.Mnn)
						.FirstOrDefault(c => c.GuidId == CurrentItem.Value.CatalogGuidId))
					: Observable.Return<Catalog>(null))
				.Subscribe(CurrentCatalog);
		}

		IList<CheckLine> Lines { get; set; }
		public bool WasCancelled { get; private set; }

		public NotifyValue<List<OrderedStock>> Items { get; set; }
		public NotifyValue<OrderedStock> CurrentItem { get; set; }
		public InlineEditWarning Warning { get; set; }
		public NotifyValue<Catalog> CurrentCatalog { get; set; }
		public NotifyValue<string> RetailCostStr { get; set; }
		public List<OrderedStock> LoadData(IStatelessSession s)
		{
			var retailCostFilter = "";
			decimal retailCost = 0;
			// If the text fails to parse, retailCost stays 0, so no price filter is added and
			// every available stock at the address is listed; "-5" parses but fails the positive
			// check, with the same result.
			if (!String.IsNullOrEmpty(RetailCostStr.Value)) { 
				decimal.TryParse(RetailCostStr.Value, out retailCost);
				if (retailCost > 0)
					retailCostFilter = " and s.Retailcost = @retailcost ";
			}
			var sql = @"select s.*, a.*
	from (SELECT s.*, s.WaybillGuidId AS WaybillId, s.WaybillLineGuidId AS WaybillLineId  FROM Stocks s) s
	join addresses a on a.id = s.AddressId
where s.AddressId = @addressId
	and s.Quantity > 0
	and s.RejectStatus in (0, 3)
	and s.Status = @stockStatus
	and s.RetailCost > 0
	and s.InternetOrderId is null
" + retailCostFilter;

			// Each row is split into a stock and its address and rejoined, then sorted by expiry.
			var stocks = s.Connection.Query<OrderedStock, Address, OrderedStock>(sql,
					(stock, address) => {
						stock.Address = address;
						return stock;
					}, new { retailcost = retailCost, addressId = Address.Id, stockStatus = StockStatus.Available })
				.OrderBy(x => x.Exp)
				.ToList();

			var stocksIds = stocks.Select(x => x.Id).ToList();
			// Codes marked not available are counted per stock, and that count is taken off the
			// stock's shown quantity.
			var sgtinsGroup = s.Query<Sgtin>()
				.Where(s => stocksIds.Contains((Guid)s.StockId)
					&& s.IsNotAvailable)
				.ToList()
				.GroupBy(x => x.StockId)
				.ToDictionary(x => x.Key);
			// Only promotions whose period contains the current moment are kept, grouped by stock.
			var promotions = s.Query<StockPromotion>()
				.Join(s.Query<MPromotion>(), x => (uint)x.PromotionId, i => i.Id, (stockPromotions, mpromotions) => new {
					stockPromotions, mpromotions
				})
				.Where(x => x.stockPromotions.PromotionBegin <= DateTime.Now
					&& x.stockPromotions.PromotionEnd > DateTime.Now)
				.GroupBy(x => x.stockPromotions.StockId)
				.ToDictionary(x => x.Key);
			foreach (var item in stocks) {
				item.Address = Address;
				// Ordered comes from the first non-bonus check line for the same stock; otherwise
				// it is null.
				item.Ordered = (uint?)Lines.Where(x => !x.IsBonus && x.Stock?.Id == item.Id)
					.FirstOrDefault()
					?.Quantity;
				if (sgtinsGroup?.TryGetValue(item.Id, out var sgtins) == true) {
					item.WaitConfirmSgtinQuantity = sgtins.Count();
					// For example, quantity 10 with 3 unavailable codes shows 7, with
					// WaitConfirmSgtinQuantity set to 3.
					item.Quantity -= sgtins.Count();
				}
				if (promotions.TryGetValue(item.Id, out var promotion)) {
					item.IsMarketingPromotions = true;
					// The name comes from the latest-starting active promotion; the USTM flag
					// takes precedence over the matrix flag.
					item.PromotionName = promotion.OrderByDescending(x => x.stockPromotions.PromotionBegin).First().mpromotions.PromotionType.GetDescription();
					if (promotion.Any(x => x.mpromotions.HasMarketingTypesUSTM)) {
						item.IsUstm = true;
					} else if (promotion.Any(x => x.mpromotions.HasMarketingTypeMatrix)) {
						item.IsBnOm = true;
					}
				}
			}
			stocks = StockChooser.CorrectStockUnpackedPosition(Lines, stocks).ToList();
			BaseStock.CalculateBonuses(s, App, stocks.ToList<BaseStock>());
			stocks = stocks.OrderBy(x => x.Exp).ToList();
			// With JunkPeriod 6, a stock expiring in 4 months is flagged, and one expiring in 8
			// months is not.
			stocks.ForEach(x => x.IsInJunkPeriod = x.Exp.HasValue && x.Exp.Value < DateTime.Now.AddMonths(Settings.Value.JunkPeriod));
			return stocks;
		}

		public void EnterItem()
		{
			// Set before Updated runs, because Updated clears it when the user declines an expired
			// sale, which keeps the dialog open.
			_tryClosed = true;
			if (CurrentItem.Value == null)
				return;
			// When Ordered is already set, the dialog closes without running Updated's checks.
			if (!CurrentItem.Value.Ordered.HasValue) {
				CurrentItem.Value.Ordered = 1;
				Updated();
			}
			if (_tryClosed) {
				WasCancelled = false;
				TryClose();
			}
		}

		public void Updated()
		{
			// Items expiring today or earlier need confirmation; declining clears Ordered.
			if (CurrentItem.Value.Exp <= DateTime.Today.Date && Manager.Question("Вы действительно хотите продать товар с Истекшим сроком годности ?", MessageBoxButton.YesNo) != MessageBoxResult.Yes) {
				CurrentItem.Value.Ordered = null;
				_tryClosed = false;
				return;
			}
			// Ordered is clamped to the stock quantity: an order of 5 against 3 in stock shows a
			// warning and becomes 3.
			if (CurrentItem.Value.Ordered > CurrentItem.Value.Quantity) {
				Warning.Show(Common.Tools.Message.Warning($"Заказ превышает остаток на складе, товар будет заказан в количестве {CurrentItem.Value.Quantity}"));
				CurrentItem.Value.Ordered = (uint)CurrentItem.Value.Quantity;
			}
		}

		public void Committed()
		{
		}

		public void ShowDescription()
		{
			if (CurrentCatalog.Value?.Name?.DescriptionId == null)
				return;
			Manager.ShowDialog(new DocModel<ProductDescription>(CurrentCatalog.Value.Name.DescriptionId.Value));
		}
	}
}
