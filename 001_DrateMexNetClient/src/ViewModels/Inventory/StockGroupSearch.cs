/*
 * Lets the user pick lots of one address for a group revaluation. The constructor merges the
 * reload token and each filter's change into one stream, which throttles bursts, runs LoadItems
 * through RxQuery and writes the result to Items until CloseCancellation fires. The user ticks
 * rows, and OK closes the dialog only when SelectedItems is non-empty. The caller should check
 * WasCancelled before reading SelectedItems.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// Picks a group of available lots of an address for a group revaluation: by receipt date and ranges of the
	/// supplier and retail price, optionally without vitally important goods. The ticked lots are the choice.
	/// </summary>
	public class StockGroupSearch : SlimScreen, ICancelable
	{
		private readonly Address address;

		public StockGroupSearch(Address address)
		{
			this.address = address;
			DisplayName = "Групповой подбор товара";
			// Starts true, so closing by Close or any way other than a successful OK counts as a
			// cancel.
			WasCancelled = true;
			// The default range runs from a month back to today; on 15 March that is 15 February
			// to 15 March, both days included.
			DateBegin.Value = DateTime.Today.AddMonths(-1);
			DateEnd.Value = DateTime.Today;
			// Changes arriving within the input timeout collapse into one query, so editing two
			// bounds quickly reloads once.
			DbReloadToken
				.Merge(DateBegin.Changed())
				.Merge(DateEnd.Changed())
				.Merge(SupplierCostBegin.Changed())
				.Merge(SupplierCostEnd.Changed())
				.Merge(RetailCostBegin.Changed())
				.Merge(RetailCostEnd.Changed())
				.Merge(ExceptVitallyImportant.Changed())
				.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.SelectMany(_ => RxQuery(IsAsyncOperationInProgress, LoadItems))
				.Subscribe(Items, CloseCancellation.Token);
		}

		public bool WasCancelled { get; private set; }
		public NotifyValue<DateTime?> DateBegin { get; set; }
		public NotifyValue<DateTime?> DateEnd { get; set; }
		public NotifyValue<decimal?> SupplierCostBegin { get; set; }
		public NotifyValue<decimal?> SupplierCostEnd { get; set; }
		public NotifyValue<decimal?> RetailCostBegin { get; set; }
		public NotifyValue<decimal?> RetailCostEnd { get; set; }
		public NotifyValue<bool> ExceptVitallyImportant { get; set; }
		public NotifyValue<List<Stock>> Items { get; set; }
		public NotifyValue<Stock> CurrentItem { get; set; }

		// The lots chosen by OK: the ticked ones.
		public List<Stock> SelectedItems => Items.Value?.Where(x => x.Selected).ToList() ?? new List<Stock>();

		public static HashSet<string> GetStockVisibility()
		{
			return new HashSet<string> {
				nameof(Stock.Barcode),
				nameof(Stock.Product),
				nameof(Stock.Producer),
				nameof(Stock.Exp),
				nameof(Stock.DisplayedQuantity),
				nameof(Stock.SupplierCost),
				nameof(Stock.RetailMarkup),
				nameof(Stock.RetailCost),
				nameof(Stock.SupplierFullName),
				nameof(Stock.WaybillNumber),
				nameof(Stock.DocumentDate),
			};
		}

		// Both ends of each range are inclusive; the end date takes its whole day.
		public List<Stock> LoadItems(IStatelessSession s)
		{
			var query = Stock.AvailableStocks(s, address);
			if (DateBegin.Value != null) {
				var begin = DateBegin.Value.Value.Date;
				query = query.Where(x => x.DocumentDate >= begin);
			}
			if (DateEnd.Value != null) {
				// The next midnight is the exclusive bound: a DateEnd of 10 May 14:00 gives 11 May
				// 00:00, so every lot of 10 May passes DocumentDate < end.
				var end = DateEnd.Value.Value.Date.AddDays(1);
				query = query.Where(x => x.DocumentDate < end);
			}
			if (SupplierCostBegin.Value != null) {
				// The bound is read once into a local, so the query compares against a plain
				// decimal rather than the NotifyValue.
				var value = SupplierCostBegin.Value;
				query = query.Where(x => x.SupplierCost >= value);
			}
			if (SupplierCostEnd.Value != null) {
				var value = SupplierCostEnd.Value;
				query = query.Where(x => x.SupplierCost <= value);
			}
			if (RetailCostBegin.Value != null) {
				var value = RetailCostBegin.Value;
				query = query.Where(x => x.RetailCost >= value);
			}
			if (RetailCostEnd.Value != null) {
				var value = RetailCostEnd.Value;
				query = query.Where(x => x.RetailCost <= value);
			}
			if (ExceptVitallyImportant)
				query = query.Where(x => !x.VitallyImportant);
			// Lots of the same product end up adjacent, cheapest retail price first.
			return query.OrderBy(x => x.Product).ThenBy(x => x.RetailCost).ToList();
		}

		// Closes with the ticked lots; with none ticked the dialog stays open.
		public void OK()
		{
			// SelectedItems is rebuilt from Items on each read; with no list loaded yet it is
			// empty and the warning shows.
			if (SelectedItems.Count == 0) {
				Manager.Warning("Не выбрано ни одного товара");
				return;
			}
			WasCancelled = false;
			TryClose();
		}

		public void Close()
		{
			// WasCancelled stays true, so the caller treats this as a cancel.
			TryClose();
		}
	}
}
