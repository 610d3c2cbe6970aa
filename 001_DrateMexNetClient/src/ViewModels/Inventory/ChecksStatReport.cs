/*
 * Builds a per-address turnover report for a date range and adds a single totals row. Each
 * selected address gets its check sales net of returns, the sums of accepted waybills and its
 * stock value. Create flips Creat, and every change runs Build through RxQuery and pushes the
 * result into Items. Each new Items value then recomputes the one-row Stat. Load must fill
 * Addresses2 first, because Build only reports on the selected addresses. Stock is counted from a
 * snapshot plus later stock actions when a snapshot exists, and from all stock actions before the
 * end date otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using Common.NHibernate;
using Common.Tools;
using Common.Tools.Calendar;
using Dapper;
using NHibernate;

#nullable enable

namespace DrateMex.Net.Client.ViewModels.Inventory
{
    public class CheckStatItem
    {
        public uint AddressId { get; set; }
        public string? AddressName { get; set; }
        public decimal Discount { get; set; }
        public int ChecksCount { get; set; }
        public int ChecksCountPerDay { get; set; }
        public decimal? SuppliedAmount { get; set; }
        public decimal? SuppliedRetailAmount { get; set; }
        public decimal? SupplierStockAmount { get; set; }
        public decimal? RetailStockAmount { get; set; }
        public decimal ProductsCount { get; set; }
        public decimal RetailSUM { get; set; }
        public decimal ProfitSum { get; set; }
        /// <summary>
        /// Retail markup over supplier cost of the stock, in percent, passed with 2 to
        /// NullableHelper.Round. It is null when the supplier amount is null or zero, and also when
        /// RetailStockAmount is null. Example: supplier 200 and retail 250 give (250 − 200) / 200 ×
        /// 100 = 25.
        /// </summary>
        public decimal? RetailMarkupPercent {
            get {
                const int percent = 100;
                if (SupplierStockAmount == null || SupplierStockAmount == 0) return null;
                return NullableHelper.Round((RetailStockAmount - SupplierStockAmount) / SupplierStockAmount * percent, 2);
            }
        }
        public decimal DiscountSUM { get; set; }
    }

    public class ChecksStatReport : SlimScreen
    {
        public ChecksStatReport()
        {
            DisplayName = "Отчет по товарообороту";
            End.Value = DateTime.Today;
            Begin.Value = DateTime.Today.AddDays(-7);
            Addresses2.Value = new List<Selectable<Address>>();
            // Because Create flips Creat, each call yields a new value here and so triggers a
            // rebuild, whatever the previous value was.
            Creat.Changed()
                .SelectMany(_ => RxQuery(IsAsyncOperationInProgress, Build, ErrorHanding.None))
                .Subscribe(Items);
            // The nullable sums skip nulls. Discount and ChecksCountPerDay are not summed, so they
            // stay 0 in the totals row, while RetailMarkupPercent is derived from the summed stock
            // amounts.
            Items.Subscribe(x => {
                var itogo = new CheckStatItem {
                    AddressName = "Итого",
                };
                // Without items, Stat still receives a "Итого" row whose amounts are all zero.
                if (Items.HasValue) {
                    itogo.DiscountSUM = Items.Value.Sum(y => y.DiscountSUM);
                    itogo.RetailSUM = Items.Value.Sum(y => y.RetailSUM);
                    itogo.ProfitSum = Items.Value.Sum(y => y.ProfitSum);
                    itogo.ChecksCount = Items.Value.Sum(y => y.ChecksCount);
                    itogo.SuppliedAmount = Items.Value.Sum(y => y.SuppliedAmount);
                    itogo.SuppliedRetailAmount = Items.Value.Sum(y => y.SuppliedRetailAmount);
                    itogo.SupplierStockAmount = Items.Value.Sum(y => y.SupplierStockAmount);
                    itogo.RetailStockAmount = Items.Value.Sum(y => y.RetailStockAmount);
                    itogo.ProductsCount = Items.Value.Sum(y => y.ProductsCount);
                }
                Stat.Value = new List<CheckStatItem> { itogo };
            });
        }

        public NotifyValue<DateTime> Begin { get; set; }
        public NotifyValue<DateTime> End { get; set; }

        public NotifyValue<IList<Selectable<Address>>> Addresses2 { get; set; }
        public NotifyValue<List<CheckStatItem>> Items { get; set; }
        public NotifyValue<List<CheckStatItem>> Stat { get; set; }
        public NotifyValue<bool> Creat { get; set; }

        public void Create()
        {
            Creat.Value = !Creat.Value;
        }

        public override Task Load()
        {
            // Wraps each address so the view can tick which ones go into the report.
            Addresses2.Value = Addresses.Select(x => 
                new Selectable<Address>(x)).ToList();
            return null!;
        }

        public List<CheckStatItem> Build(IStatelessSession session)
        {
            // With no address selected, Build returns an empty list and runs no SQL.
            var addressList = Addresses2.Value.Where(x => x.IsSelected).Select(x => x.Item.Id).ToArray();
            if (addressList.Length == 0)
                return new List<CheckStatItem>();

            StockSnapshoot? snapshoot = null;
            // When no snapshot is available for Begin, a warning asks the user to raise the
            // history depth to the months from Begin to today plus one. For example, if MonthsFrom
            // gives 3, the message asks for 4. The report then continues without a snapshot.
            try {
                snapshoot = StockSnapshoot.GetSnapshoot(session, Begin);
            }
            catch (EndUserException) {
                var months = DateTime.Today.MonthsFrom(Begin) + 1;
                var messageMessageBox = "Данные для подготовки отчета не были загружены, увеличьте настройку \"Глубина загрузки истории документов при кумулятивном обновлении\" " +
                    $"до {months} и выполните кумулятивное обновление.";
                MessageBox.Show(messageMessageBox, "DrateMex.Net: Внимание",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // If the condition stays empty, every stock action dated before the end counts, with
            // no lower bound.
            var snapshootCondition = "";
            List<CheckStatItem>? stockTotals = null;
            if (snapshoot != null) {
                snapshootCondition = "and sa.ActionDate >= @snapshootDate";
                // Snapshot stock per address: quantity × supplier cost, quantity × retail cost,
                // and quantity ÷ multiplicity as product units. Adding 0.0 keeps the division from
                // being integer division, and NULLIF turns a zero total into NULL.
                stockTotals = session.Connection.Query<CheckStatItem>(@"
	select s.AddressId,
		NULLIF(round(sum(ss.quantity * s.SupplierCost), 2), 0) as SupplierStockAmount,
		NULLIF(round(sum(ss.quantity * s.RetailCost), 2), 0) as RetailStockAmount,
		NULLIF(round(sum(0.0 + ss.quantity / s.Multiplicity), 2), 0) as ProductsCount
	from stock_snapshoots ss
		join stocks s on s.id = ss.stock_id
	where s.AddressId in @addressIds
	group by s.AddressId ", new { addressIds = addressList }).ToList();
			}

			// In subquery c, checks with status 0 that are not hidden are counted per address;
			// type 0 adds its sums and every other type subtracts them. Discount is rounded before
			// the × 100, so it comes out in whole percents: discount 50 on retail 1000 gives 0.05
			// × 100 = 5. Waybills (w) and stock actions (s) are left-joined, but the report starts
			// from c, so an address with no checks in the range gets no row.
			var sql = $@"
select
    c.AddressID,
	a.Name as AddressName,
	c.ChecksCount as ChecksCount,
	round(sum(c.DiscountSum) / sum(c.RetailSum), 2) * 100 as Discount,
	w.SuppliedAmount,
	w.SuppliedRetailAmount,
	s.ProductsCount,
    s.StockSum RetailStockAmount,
    s.SupplierSum SupplierStockAmount,
	sum(c.RetailSum - c.DiscountSum) as RetailSUM,
	sum(c.RetailSum - c.DiscountSum - c.SupplierCostSUM) as ProfitSum,
	sum(c.DiscountSum) as DiscountSUM
from (
		select
			count(*) as ChecksCount,
			CH.AddressId as AddressID,
			sum(
				case when ch.CheckType = 0
					then ch.DiscountSum
					else -ch.DiscountSum
				end
			) as DiscountSum,
			sum(
				case when ch.CheckType = 0
					then ch.RetailSum
					else -ch.RetailSum
				end
			) as RetailSum,
			sum(
				case when ch.CheckType = 0
					then ch.SupplySum
					else -ch.SupplySum
				end
			) as SupplierCostSUM
		from checks CH
		where CH.Date > @begin
			and CH.Date < @end
			and CH.AddressId IN @addressIds
			and CH.Status = 0
			and CH.Hidden = 0
		group by ch.AddressId) as c
	left join (
		select
			sum(Sum) as SuppliedAmount,
            sum(RetailSum) as SuppliedRetailAmount,
            AddressId
        from Waybills
        where Hidden = 0 and Status = 1
			and AcceptDate > @begin
			and AcceptDate < @end
			and AddressId in @addressIds
		group by AddressId
	) w on c.AddressId = w.AddressId
    left join (SELECT
 			NULLIF(round(sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost), 2), 0) as SupplierSum,
			NULLIF(round(sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * sa.RetailCost), 2), 0) as StockSum,
			NULLIF(round(sum(case when sa.TypeChange = 0 then 1 else -1 end * (0.0 + sa.Quantity / s.Multiplicity)), 2), 0) ProductsCount,
			s.AddressId
		from stockactions sa
			left join stocks s on sa.StockId = s.Id
			left join addresses a on a.id = s.AddressId
		where sa.DateDoc < @end
		{snapshootCondition}
		Group by s.AddressId
    ) s on c.AddressId = s.AddressId
	join Addresses a on c.AddressId = a.Id
where a.Id in @addressIds
group by c.AddressId;";

            // The SQL uses strict comparisons, so end is End plus one day to include checks made
            // on the End day itself.
            var items = session.Connection.Query<CheckStatItem>(
                sql,
                new {
                    begin = Begin.Value,
                    end = End.Value.AddDays(1),
                    addressIds = addressList,
                    snapshootDate = snapshoot?.Date
                }
            ).ToList();
            foreach (var item in items) {
                // Snapshot stock is added to the stock from actions after the snapshot, matched by
                // AddressId. Addresses that are missing from the snapshot keep their action totals
                // unchanged.
                if (stockTotals != null && stockTotals.Any()) {
                    var previous = stockTotals.FirstOrDefault(x => x.AddressId == item.AddressId);
                    if (previous != null) {
                        // The stock totals from the actions query may be null for a store; they
                        // then count as zero, so the snapshot stock still shows.
                        item.RetailStockAmount = (item.RetailStockAmount ?? 0) + previous.RetailStockAmount ?? item.RetailStockAmount;
                        item.SupplierStockAmount = (item.SupplierStockAmount ?? 0) + previous.SupplierStockAmount ?? item.SupplierStockAmount;
                        item.ProductsCount += previous.ProductsCount;
                    }
                }
                // The day count includes both ends of the range: Begin = today − 7 and End = today
                // give 8 days, so 40 checks give 5 per day. Math.Round on a decimal rounds halves
                // to even.
                item.ChecksCountPerDay = (int)Math.Round((decimal)item.ChecksCount / (End.Value.AddDays(1) - Begin.Value).Days);
            }
            return items;
        }
    }
}
