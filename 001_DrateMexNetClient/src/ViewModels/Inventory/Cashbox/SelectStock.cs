/*
 * Dialog for picking one stock from a list the caller supplies. Load runs a single StockChooser
 * query for those stock ids and copies Priority and ProductGroup onto the caller's own objects,
 * then publishes that same list in Items. ProductInfo follows the product of the selected row, and
 * EnterItem closes the dialog as a confirmed choice only when a row is selected.
 * GetStockVisibility gives the Stock property names shown in the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Parts;
using Common.Tools;
using NHibernate;

namespace DrateMex.Net.Client.ViewModels.Inventory.Cashbox
{
	public class SelectStock : SlimScreen, ICancelable
	{
		/// <summary>
		/// The list belongs to the caller; Load changes its elements in place and does not copy
		/// them.
		/// </summary>
		IList<Stock> stocks;
		public bool WasCancelled { get; set; } = true;

		public SelectStock(IList<Stock> stocks)
		{
			this.stocks = stocks;

			// The selection stream maps to the selected stock's ProductGuidId, or to null when no
			// row is selected.
			ProductInfo = new ProductInfo2(Manager, CurrentItem.Select(x => x?.ProductGuidId));
		}

		public override async Task Load()
		{
			//ищем остатки в заказах
			var ids = stocks.Select(x => x.Id);
			var ordered = await Query(s => {
				// The ids are bound as the @ids parameter of the "s.id in @ids" condition, so the
				// query returns rows only for the stocks passed in.
				var orderedStocks = StockChooser.UnsafeQueryStocks(s,
					new[] { "s.id in @ids" },
					new Dictionary<string, object> { ["ids"] = ids });
				// ToDictionary throws ArgumentException if the query returns the same Id twice.
				return orderedStocks.ToDictionary(x => x.Id, x => x);
			});

			// Stocks missing from the query result are skipped and keep their current values;
			// the others take the values copied from the query.
			foreach (var stock in stocks) {
				if (!ordered.TryGetValue(stock.Id, out var orderedStock))
					continue;
				stock.Priority = orderedStock.Priority;
				stock.ProductGroup = orderedStock.ProductGroup;
			}

			// Items is set after every matched stock has been updated.
			Items.Value = stocks;
		}

		public ProductInfo2 ProductInfo { get; set; }

		public NotifyValue<string> Header { get; set; }
			= new NotifyValue<string>();

		public NotifyValue<IList<Stock>> Items { get; set; }
			= new NotifyValue<IList<Stock>>(new List<Stock>());

		public NotifyValue<Stock> CurrentItem { get; set; }
			= new NotifyValue<Stock>();

		public NotifyValue<Catalog> CurrentCatalog { get; set; }
			= new NotifyValue<Catalog>();

		public void EnterItem()
		{
			if (CurrentItem.Value == null)
				return;

			WasCancelled = false;
			TryClose();
		}

		/// <summary>
		/// Returns a fresh set of 18 names on each call, so a caller can change its copy freely.
		/// nameof keeps the names in step with the Stock properties, and Priority and ProductGroup
		/// are the two that Load fills in.
		/// </summary>
		public static HashSet<string> GetStockVisibility()
		{
			return new HashSet<string> {
				nameof(Stock.Barcode),
				nameof(Stock.Product),
				nameof(Stock.Priority),
				nameof(Stock.ProductGroup),
				nameof(Stock.Bonus),
				nameof(Stock.EmployeeBonus),
				nameof(Stock.Bonuses),
				nameof(Stock.Producer),
				nameof(Stock.DateOfManufacture),
				nameof(Stock.SupplierFullName),
				nameof(Stock.WaybillNumber),
				nameof(Stock.DocumentDate),
				nameof(Stock.Exp),
				nameof(Stock.SerialNumber),
				nameof(Stock.DisplayedQuantity),
				nameof(Stock.RetailCost),
				nameof(Stock.StorageShelf),
				nameof(Stock.Gtin),
			};
		}
	}
}
