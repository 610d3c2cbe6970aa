/*
 * Totals sales per product for one cashier, or for all cashiers when the id is -1, over an
 * inclusive range of days, with returns netted against sales. LoadData aggregates check lines in
 * SQL through Dapper, then narrows the rows by the active search term and sorts them by product.
 * Reload signals and search changes are throttled into a single reload that feeds Lines. Every new
 * Lines value rebuilds the single totals row in Stat. EnterLines opens SaleCashierDetails for the
 * selected row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Parts;
using Common.NHibernate;
using Dapper;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class SaleCashiers : SlimScreen
	{
		public SaleCashiers(int cashierId, DateTime begin, DateTime end, bool showBonusColumn)
		{
			CashierId = cashierId;
			Begin = begin;
			End = end;
			IsShowBonusColumn = showBonusColumn;
			InitPage();
		}

		public bool IsShowBonusColumn { get; set; }

		public int CashierId { get; set; }

		public uint? ProducerId { get; set; }
		public Guid? ProductId { get; set; }

		public NotifyValue<List<SaleCashierStat>> Stat { get; set; }

		public DateTime Begin { get; set; }
		public DateTime End { get; set; }

		public SearchBehavior SearchBehavior { get; set; }

		public NotifyValue<string> Cashier { get; set; }

		public NotifyValue<List<SaleCashierLine>> Lines { get; set; }
		public NotifyValue<SaleCashierLine> CurrentLine { get; set; }

		/// <summary>
		/// Picks the detail constructor that matches how the row identifies its product: by product
		/// id and producer when ProductGuidId is present, otherwise by name. These are the two
		/// filter branches of SaleCashierDetails.LoadData. Does nothing when no row is selected.
		/// </summary>
		public void EnterLines()
		{
			if (CurrentLine.Value == null)
				return;

			var screen = CurrentLine.Value.ProductGuidId != null
				? new SaleCashierDetails(CashierId, Begin, End, CurrentLine.Value.ProductGuidId, CurrentLine.Value.ProducerId, IsShowBonusColumn)
				: new SaleCashierDetails(CashierId, Begin, End, CurrentLine.Value.Product, IsShowBonusColumn);
			Shell.Navigate(screen);
		}

		private	void InitPage()
		{
			SearchBehavior = new SearchBehavior(this);
			DisplayName = "Продажи по сотруднику";

			TrackDb(typeof(CheckLine));

			// Rebuilds Stat as a one-element list on every Lines change; a null list still
			// produces one stat row, with no sums assigned.
			Lines.Subscribe(x => {
					var stat = new SaleCashierStat(); 
					if (x != null) {
						stat.Quantity.Value = x.Sum(y => y.Quantity);
						stat.SupplySum.Value = x.Sum(y => y.SupplySum);
						stat.RetailSum.Value = x.Sum(y => y.RetailSum);
						stat.FreeSaleSum.Value = x.Sum(y => y.FreeSaleSum);
						stat.StockSum.Value = x.Sum(y => y.StockSum);
						stat.DiscountSum.Value = x.Sum(y => y.DiscountSum);
						stat.Sum.Value = x.Sum(y => y.Sum);
						stat.MarkupBonusSum.Value = x.Sum(y => y.MarkupBonusSum);
						stat.JunkBonusSum.Value = x.Sum(y => y.JunkBonusSum);
						stat.EmployeeBonusSum.Value = x.Sum(y => y.EmployeeBonusSum);
						stat.BonusesSum.Value = x.Sum(y => y.BonusesSum);
						stat.RevenueShareSum.Value = x.Sum(y => y.RevenueShareSum);
					}
					Stat.Value = new List<SaleCashierStat>() { stat };
				}
			);

			// Throttle waits for Consts.FilterUpdateTimeout of quiet, so a burst of keystrokes or
			// reloads causes a single query. Only the fact that a signal arrived matters, since
			// LoadData reads the current search term itself.
			Observable.Merge(DbReloadToken, SearchBehavior.ActiveSearchTerm)
				.Throttle(Consts.FilterUpdateTimeout, UiScheduler)
				.SelectMany(_ => RxQuery(s => LoadData(s)))
				.Subscribe(Lines);

			if (CashierId == -1) {
				Cashier.Value = "По всем сотрудникам";
			}
			else {
				RxQuery(s => s.Query<Cashier>().FirstOrDefault(x => x.Id == CashierId)?.Name)
					.Subscribe(Cashier);
			}
		}

		public List<SaleCashierLine> LoadData(NHibernate.IStatelessSession session)
		{
			// Checks with CheckType 0 add and every other type subtracts, so 3 sold and 1 returned
			// nets 2. Lines without GuidStockId count toward FreeSaleSum, the others toward
			// StockSum. RevenueShare is the mean of the positive shares across the group's rows:
			// 50, 0 and 100 give 75. When no share is positive the result is 0, because the
			// divisor is forced to 1 to avoid dividing by zero. RevenueShareSum rounds each row to
			// two places before summing. Only checks with Status 0 and Hidden 0 are counted.
			var sql = @"select
	cl.Barcode, cl.Product, cl.ProductGuidId, cl.CatalogGuidId, cl.Producer, cl.ProducerId,

	sum(case when c.CheckType = 0 then 1 else -1 end * cl.Quantity) as Quantity,
	sum(case when c.CheckType = 0 then 1 else -1 end * cl.SupplierCost * cl.Quantity) as SupplySum,
	sum(case when c.CheckType = 0 then 1 else -1 end * cl.RetailCost * cl.Quantity) as RetailSum,
	sum(case when cl.GuidStockId is null then (case when c.CheckType = 0 then 1 else -1 end * cl.RetailCost * cl.Quantity) else 0 end) as FreeSaleSum,
	sum(case when cl.GuidStockId is not null then (case when c.CheckType = 0 then 1 else -1 end * cl.RetailCost * cl.Quantity) else 0 end) as StockSum,
	sum(case when c.CheckType = 0 then 1 else -1 end * cl.Price * cl.Quantity) as Sum,

	-- Cумма бонусов от реализованной наценки
	sum(case when c.CheckType = 0 then cl.MarkupBonus else -cl.MarkupBonus end * cl.Quantity) as MarkupBonusSum,
	-- Cумма бонусов от реализованной наценки
	sum(case when c.CheckType = 0 then cl.JunkBonus else -cl.JunkBonus end * cl.Quantity) as JunkBonusSum,
	-- Cумма бонусов за продажу маркетинговых товаров
	sum(case when c.CheckType = 0 then cl.EmployeeBonus else -cl.EmployeeBonus end * cl.Quantity) as EmployeeBonusSum,

	-- расчитываем усредненый коэффициент участия
	sum(case when c.RevenueShare > 0 then c.RevenueShare else 0 end)
		/ case when sum(case when c.RevenueShare > 0 then 1 else 0 end) > 0 then sum(case when c.RevenueShare > 0 then 1 else 0 end) else 1 end RevenueShare,

	-- Итоговый бонус с учетом коэффициента участия
	sum(ROUND(case when c.CheckType = 0 then 1 else -1 end * (cl.MarkupBonus + cl.JunkBonus + cl.EmployeeBonus) * cl.Quantity * c.RevenueShare / 100.0, 2)) as RevenueShareSum

from Checks c
	left join CheckLines cl on cl.DocId = c.Id
where c.Status = 0
	and c.Hidden = 0
	and c.Date >= @begin
	and c.Date < @end
	and (@cashierId = -1 or c.LoginId = @cashierId)
group by cl.Barcode, cl.Product, cl.ProductGuidId, cl.CatalogGuidId, cl.Producer, cl.ProducerId;";

			// Dapper maps result columns to SaleCashierLine by name. The end parameter is the day
			// after End and is matched with a strict less-than, so the whole End day is included.
			var query = session.Connection.Query<SaleCashierLine>(sql, new {
				begin = Begin,
				end = End.AddDays(1),
				cashierId = CashierId,
				productId = ProductId,
				producerId = ProducerId
			});

			// The search term filters in memory after the query, using case-sensitive Contains;
			// rows with a null Product are dropped only while a term is active.
			if (!String.IsNullOrEmpty(SearchBehavior.ActiveSearchTerm.Value))
			{
				var term = SearchBehavior.ActiveSearchTerm.Value;
				query = query.Where(x => x.Product != null && x.Product.Contains(term));
			}

			return query.OrderBy(x => x.Product).ToList();
		}
	}
}
