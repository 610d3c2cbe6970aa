using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Parts;
using Dapper;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// Second step of the cash desk's product search: the stock lots of one catalog form (and, on request, of
	/// its equivalents with the same international name) at the address. The cashier sets Ordered on the lots to
	/// sell; the receipt lines already holding a lot show their quantity.
	/// </summary>
	public class StockChooser : SlimScreenWithAddress, ICancelable, IEditor, IDisposable
	{
		private readonly Guid catalogGuidId;
		private readonly IList<CheckLine> lines;

		public StockChooser(Guid catalogGuidId, IList<CheckLine> lines, Address address)
		{
			DisplayName = "Выберите товар";
			WasCancelled = true;
			this.catalogGuidId = catalogGuidId;
			this.lines = lines ?? new List<CheckLine>();
			Address = address;
			Warning = new InlineEditWarning(null);
			DbReloadToken
				.Merge(ShowEquivalents.Changed())
				.Merge(SearchText.Changed())
				.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.Where(_ => Address != null)
				.SelectMany(_ => RxQuery(LoadData))
				.Subscribe(Items, CloseCancellation.Token);
			Items.Subscribe(x => CurrentItem.Value = CurrentItem.Value ?? x?.FirstOrDefault());
			CurrentItem.SelectMany(x => x != null
					? RxQuery(s => s.Query<Catalog>()
						.Fetch(c => c.Name)
						.FirstOrDefault(c => c.GuidId == x.CatalogGuidId))
					: Observable.Return<Catalog>(null))
				.Subscribe(CurrentCatalog);
		}

		public bool WasCancelled { get; private set; }
		public NotifyValue<string> Name { get; set; }
		public NotifyValue<string> Message { get; set; }
		public NotifyValue<bool> ShowEquivalents { get; set; }
		public NotifyValue<string> SearchText { get; set; }
		public InlineEditWarning Warning { get; set; }
		public NotifyValue<List<OrderedStock>> Items { get; set; }
		public NotifyValue<OrderedStock> CurrentItem { get; set; }
		public NotifyValue<Catalog> CurrentCatalog { get; set; }

		/// <summary>
		/// The lots with a quantity set when the chooser was closed with OK.
		/// </summary>
		public List<OrderedStock> Ordered => (Items.Value ?? new List<OrderedStock>()).Where(x => x.Ordered > 0).ToList();

		public List<OrderedStock> LoadData(IStatelessSession s)
		{
			var catalog = s.Query<Catalog>().Fetch(x => x.Name).FirstOrDefault(x => x.GuidId == catalogGuidId);
			Name.Value = catalog?.FullName;
			var catalogIds = new List<Guid> { catalogGuidId };
			var mnnId = catalog?.Name?.Mnn?.Id;
			if (ShowEquivalents.Value && mnnId != null)
				catalogIds = s.Query<Catalog>()
					.Where(x => x.Name.Mnn.Id == mnnId && !x.Hidden)
					.Select(x => x.GuidId)
					.ToList()
					.Union(catalogIds)
					.ToList();
			var stocks = UnsafeQueryStocks(s,
				new[] {
					"s.AddressId = @addressId", "s.CatalogGuidId in @catalogIds", "s.Quantity > 0",
					"s.RejectStatus in (0, 3)", "s.Status = @stockStatus", "s.RetailCost > 0", "s.InternetOrderId is null"
				},
				new Dictionary<string, object> {
					["addressId"] = Address.Id,
					["catalogIds"] = catalogIds,
					["stockStatus"] = StockStatus.Available
				});
			var term = SearchText.Value?.Trim();
			if (!String.IsNullOrEmpty(term))
				stocks = stocks.Where(x => x.Product?.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0
					|| x.Producer?.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0
					|| x.Barcode == term).ToList();
			foreach (var item in stocks) {
				item.Address = Address;
				item.IsEquivalent = item.CatalogGuidId != catalogGuidId;
				item.Ordered = (uint?)lines.FirstOrDefault(x => !x.IsBonus && x.Stock?.Id == item.Id)?.Quantity;
				var pending = s.Query<Sgtin>().Count(x => x.StockId == item.Id && x.IsNotAvailable);
				if (pending > 0) {
					item.WaitConfirmSgtinQuantity = pending;
					item.Quantity -= pending;
				}
			}
			stocks = CorrectStockUnpackedPosition(lines, stocks).ToList();
			BaseStock.CalculateBonuses(s, App, stocks.ToList<BaseStock>());
			stocks = stocks.OrderByDescending(x => x.Priority.HasValue).ThenBy(x => x.Priority).ThenBy(x => x.Exp).ToList();
			Message.Value = stocks.Count == 0 ? "Нет остатков для продажи" : null;
			return stocks;
		}

		/// <summary>
		/// Stock lots with their address, selected by the given SQL conditions over the Stocks table (alias s) and
		/// their parameters, with the sale priority of each lot. The conditions go into the SQL as they are: only
		/// program text may be passed, never user input.
		/// </summary>
		public static List<OrderedStock> UnsafeQueryStocks(IStatelessSession s, string[] conditions,
			Dictionary<string, object> parameters)
		{
			var sql = @"select s.*, a.*
	from (SELECT s.*, s.WaybillGuidId AS WaybillId, s.WaybillLineGuidId AS WaybillLineId FROM Stocks s) s
	join addresses a on a.id = s.AddressId";
			if (conditions.Length > 0)
				sql += "\nwhere " + String.Join("\n\tand ", conditions);
			var stocks = s.Connection.Query<OrderedStock, Address, OrderedStock>(sql,
					(stock, address) => {
						stock.Address = address;
						return stock;
					}, new DynamicParameters(parameters))
				.ToList();
			Priority.CalculatePriority(s, stocks.Select(x => new StockPriority(x)).ToList());
			return stocks;
		}

		/// <summary>
		/// Adds the lots unpacked during this receipt, which exist only in the receipt lines until the check is
		/// saved, next to the lots of the same catalog form; the lot they were cut from loses the pack.
		/// </summary>
		public static IEnumerable<OrderedStock> CorrectStockUnpackedPosition(IList<CheckLine> lines, List<OrderedStock> stocks)
		{
			var catalogIds = stocks.Select(x => x.CatalogGuidId).ToHashSet();
			var unpacked = lines
				.Where(x => x.Stock != null && x.Stock.IsUnpacked && x.Stock.Id == Guid.Empty
					&& catalogIds.Contains(x.Stock.CatalogGuidId))
				.GroupBy(x => x.Stock.TmpId);
			foreach (var group in unpacked) {
				var stock = new OrderedStock(group.First().Stock) {
					Ordered = (uint)group.Where(x => !x.IsBonus).Sum(x => x.Quantity)
				};
				if (stocks.All(x => x.TmpId != stock.TmpId))
					stocks.Add(stock);
			}
			return stocks;
		}

		public static HashSet<string> GetStockVisibility()
		{
			return Cashbox.SelectStock.GetStockVisibility();
		}

		public void EnterItem()
		{
			if (CurrentItem.Value == null)
				return;
			if (!CurrentItem.Value.Ordered.HasValue) {
				CurrentItem.Value.Ordered = 1;
				if (!Validate(CurrentItem.Value))
					return;
			}
			WasCancelled = false;
			TryClose();
		}

		public void Updated()
		{
			if (CurrentItem.Value != null)
				Validate(CurrentItem.Value);
		}

		public void Committed()
		{
		}

		/// <summary>
		/// Expired goods need the cashier's consent; an order above the lot's quantity is cut to it.
		/// </summary>
		private bool Validate(OrderedStock item)
		{
			if (item.Ordered > 0 && item.Exp <= DateTime.Today
				&& Manager.Question("Вы действительно хотите продать товар с Истекшим сроком годности ?",
					MessageBoxButton.YesNo) != MessageBoxResult.Yes) {
				item.Ordered = null;
				return false;
			}
			if (item.Ordered > item.Quantity) {
				Warning.Show(Common.Tools.Message.Warning($"Заказ превышает остаток на складе, товар будет заказан в количестве {item.Quantity}"));
				item.Ordered = (uint)item.Quantity;
			}
			return true;
		}

		public void ShowDescription()
		{
			if (CurrentCatalog.Value?.Name?.DescriptionId == null)
				return;
			Manager.ShowDialog(new DocModel<ProductDescription>(CurrentCatalog.Value.Name.DescriptionId.Value));
		}

		public void Dispose()
		{
			OnCloseDisposable.Dispose();
		}

		private class StockPriority : IHasPriority
		{
			private readonly Stock stock;

			public StockPriority(Stock stock)
			{
				this.stock = stock;
			}

			public Guid? ProductId => stock.ProductGuidId;
			public uint? ProducerId => stock.ProducerId;
			public uint? AddressId => stock.Address?.Id;
			public int? Priority { get => stock.Priority; set => stock.Priority = value; }
		}
	}
}
