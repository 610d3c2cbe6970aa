/*
 * Builds a per-cashier sales report over a date range, filtered by store address and by a set of
 * cashiers, and lets the user open one cashier's detailed sales. The constructor wires a reactive
 * pipeline. Any change to the dates, to an address or cashier selection, or a DbReloadToken signal
 * is throttled, and then LoadData runs one SQL query through Dapper on the session's connection.
 * The resulting rows go into Items and, in the all-cashiers mode, a single summary row goes into
 * Total. Load fills the address and cashier pick lists, whose item changes then feed the same
 * pipeline, and EnterItem navigates from the current row to a SaleCashiers screen.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Views;
using Common.Tools;
using Dapper;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
    public class CashiersReport : SlimScreen, IPrintable
    {
        /// <summary>
        /// A value of -1 means the report covers all cashiers. A positive id limits the SQL to that
        /// cashier, hides the cashier picker and skips building the Total row.
        /// </summary>
        public int CashierId;

        /// <summary>
        /// Chains to the parameterless constructor first, so the pipeline and the default dates are
        /// set up before the id replaces -1.
        /// </summary>
        public CashiersReport(int cashierId) : this()
        {
            CashierId = cashierId;
        }

        public CashiersReport()
        {
            CashierId = -1;
            DisplayName = "Отчет по сотрудникам";
            // The default window is the last seven days including today: if today is the 10th,
            // Begin is the 3rd and End is the 10th, and LoadData turns End into an exclusive bound
            // on the 11th.
            End.Value = DateTime.Today;
            Begin.Value = DateTime.Today.AddDays(-7);
            // Starts as an empty list, so LoadData applies no address filter to the outer query
            // until Load supplies the real addresses.
            Addresses2.Value = new List<Selectable<Address>>();

            // Each time Addresses2 or Cashiers receives a new list, SelectMany subscribes to the
            // Changed events of every item in it, so ticking a checkbox reloads the report, and a
            // null list contributes nothing. The throttle collapses a burst of changes into a
            // single query after Consts.FilterUpdateTimeout.
            DbReloadToken
                .Merge(Begin.Changed())
                .Merge(End.Changed())
                .Merge(Addresses2.SelectMany(x => x?.Select(p => p.Changed()).Merge() ?? Observable.Empty<EventPattern<PropertyChangedEventArgs>>()))
                .Merge(Cashiers.SelectMany(x => x?.Select(p => p.Changed()).Merge() ?? Observable.Empty<EventPattern<PropertyChangedEventArgs>>()))
                .Throttle(Consts.FilterUpdateTimeout, UiScheduler)
                .SelectMany(_ => RxQuery(s => LoadData(s)))
                .Subscribe(x => {
                    //если детального отчета показываем общий
                    if (CashierId == -1 && x != null)
                    {
                        // The summary row is built from all loaded lines together with a flag that
                        // is true when the number of ticked cashiers equals the total number of
                        // cashiers.
                        Total.Value = new List<CashiersReportLine> { new CashiersReportLine(x, Cashiers.Value.Count(i => i.IsSelected) == Cashiers.Value.Count()) };
                    }
                    Items.Value = x;
                });
        }

        public NotifyValue<DateTime> Begin { get; set; }
        public NotifyValue<DateTime> End { get; set; }
        public NotifyValue<IList<Selectable<Address>>> Addresses2 { get; set; }
        public NotifyValue<List<CashiersReportLine>> Items { get; set; }
        public NotifyValue<List<CashiersReportLine>> Total { get; set; }
        public NotifyValue<CashiersReportLine> CurrentItem { get; set; }
        public NotifyValue<IList<Selectable<uint>>> Cashiers { get; set; }

        public bool CashiersVisible => CashierId == -1;

        public override async Task Load()
        {
            // Wraps each address from the base class in a Selectable. Replacing the value makes
            // the pipeline subscribe to the new items.
            Addresses2.Value = Addresses.Select(x => new Selectable<Address>(x)).ToList();
            // Loads cashier ids and names from the Cashier entities, ordered by name. LoadData
            // later reads which of these are ticked.
            Cashiers.Value = await Query(s => s.Query<Cashier>().OrderBy(x => x.Name)
                .Select(x => new Selectable<uint>(x.Id, x.Name)).ToList());
        }

        public void EnterItem()
        {
            if (CurrentItem.Value == null) return;

            // The motivation report is shown if the desktop setting allows it, or, only when this
            // report is bound to a single cashier, if the frontend setting allows it.
            var showMotivationReport = App.ShowDesktopMotivationReport || 
                (CashierId > 0 && App.ShowFrontendMotivationReport);

            Shell.Navigate(new SaleCashiers(CurrentItem.Value.CashierId, Begin.Value, End.Value, showMotivationReport));
        }

        public List<CashiersReportLine> LoadData(IStatelessSession session)
        {
            var sql = "";
            var conditions = new List<string>();
            uint[] selectedAddresses = new uint[0];
            // A null or empty address list adds no address filter to the outer query. A non-empty
            // list with nothing ticked returns an empty report without querying.
            if (Addresses2.Value != null && Addresses2.Value.Count > 0)
            {
                selectedAddresses = Addresses2.Value.Where(x => x.IsSelected).Select(x => x.Item.Id).ToArray();
                if (selectedAddresses.Length == 0)
                    return new List<CashiersReportLine>();
                conditions.Add("a.Id in @selectedAddresses");
            }
            // With no cashier ticked the report is empty. When every cashier is ticked, the
            // LoginId filter is left out entirely.
            var selectedUsers = Cashiers.Value.Where(x => x.IsSelected).Select(x => x.Item).ToArray();
            if (!selectedUsers.Any())
                return new List<CashiersReportLine>();

            if (selectedUsers.Length != Cashiers.Value.Count)
                conditions.Add("cd.LoginId in @selectedUsers");

            // Extra filters are appended after the fixed where clause, joined with " and "; with
            // both filters active this gives " and a.Id in @selectedAddresses and cd.LoginId in
            // @selectedUsers".
            var condition = conditions.Count > 0 ? " and " + conditions.Implode(" and ") : "";

            // Used to cast the share numerators so that integer sums are not divided as integers:
            // with 3 of 8 bonus sales the share becomes 37.5 rather than 0. SQLite gets real and
            // other engines get dec.
            var dbType = session.Connection.IsSqlite() ? "real" : "dec";

            // Every check amount is multiplied by +1 when CheckType is 0 and by -1 otherwise, so
            // other check types subtract from the totals. Internet orders are left out of check
            // counts, revenue, priority and revenue-share bonus, and are summed separately as
            // InternetOrderSum. The cmn subquery produces one row of totals over the same dates
            // and addresses for all cashiers and is joined to every row, so participation
            // percentages are each cashier's share of that total. The q subquery gives each
            // check's rounded quantity, and RevenueShare averages only positive values, dividing
            // by at least 1.
            sql = @"select
	cd.LoginId as CashierId, 
	-- ФИО сотрудника
	c.name as Cashier,
	-- Кол-во чеков И-З
	sum(case when cd.is_internet_order = 0 then case when cd.CheckType = 0 then 1 else -1 end else 0 end) as CheckCount,
	-- Кол-во подборов 
	sum(case when cd.CheckType = 0 then 1 else -1 end * cd.lines_count) as CheckLineCount,
	-- Кол-во товаров(SKU)
	sum(case when cd.is_internet_order = 0 then case when cd.CheckType = 0 then 1 else -1 end * (cd.products_count) else 0 end) as CheckProductCount,
	-- Кол-во упаковок 
	sum(case when cd.CheckType = 0 then 1 else -1 end * q.Quantity) as Quantity,
	-- Акционные продажи (кол-во позиции в чеке являющихся бонусным товаром) 
	sum(case when cd.CheckType = 0 then 1 else -1 end *  CONVERT(cd.discount_bonus_sales, SIGNED)) as BonusSales,
	-- Долевое участие в акционных продажах
	case when cmn.TotalBonusSales is not null and cmn.TotalBonusSales <> 0 
		then CAST(sum(case when cd.CheckType = 0 then 1 else -1 end *  CONVERT(cd.discount_bonus_sales, SIGNED)) AS " + dbType + @") / cmn.TotalBonusSales * 100 
		else 0 end as BonusSalesParticipationPercentage,
	-- Сумма приоритет.товара
	sum(case when cd.is_internet_order = 0 then case when cd.CheckType = 0 then 1 else -1 end * (cd.priority_sum) else 0 end) as PrioritySum,
	-- Долевое участие по приоритет.товару  
	case when cmn.CommonPrioritySum is not null and cmn.CommonPrioritySum <> 0 
		then CAST(sum(case when cd.is_internet_order = 0 then case when cd.CheckType = 0 then 1 else -1 end * (cd.priority_sum) else 0 end) AS " + dbType + @") / cmn.CommonPrioritySum * 100
		else 0 end as PriorityParticipationPercentage,
	-- Сумма выручки
	sum(case when cd.is_internet_order = 0 then case when cd.CheckType = 0 then 1 else -1 end * (cd.RetailSum - cd.DiscountSum) else 0 end) as RevenueSum,
	-- Сумма закупа
	sum(case when cd.CheckType = 0 then 1 else -1 end * cd.SupplySum) as SupplierSum,
	-- Долевое участие % 	сумма продаж этого сотрудника/сумму всех продаж в отчете * 100%
	case when cmn.CommonRevenueSum is not null 
		then sum(case when cd.is_internet_order = 0 then case when cd.CheckType = 0 then 1 else -1 end * (cd.RetailSum - cd.DiscountSum) else 0 end) / cmn.CommonRevenueSum * 100
		else 0 end as ParticipationPercentage,
	-- Скидка
	sum(case when cd.CheckType = 0 then 1 else -1 end * cd.DiscountSum) as Discount,
	-- Наценка сумма (с учетом скидки)
	round(sum(case when cd.CheckType = 0 then 1 else -1 end * (cd.RetailSum - cd.DiscountSum - cd.SupplySum)),2) as MarkupSumAllowDiscount,
	-- Наценка сумма
	round(sum(case when cd.CheckType = 0 then 1 else -1 end * (cd.RetailSum - cd.SupplySum)),2) as MarkupSum,
	-- Наценка %
	round(case when sum(case when cd.CheckType = 0 then 1 else -1 end * (cd.RetailSum - cd.DiscountSum)) <> 0
			then sum(case when cd.CheckType = 0 then 1 else -1 end * (cd.RetailSum - cd.SupplySum))
				/ sum(case when cd.CheckType = 0 then 1 else -1 end * (cd.RetailSum - cd.DiscountSum)) * 100
			else 0 end, 2) MarkupPercent,
	-- Cумма маркетингового товара
	sum(case when cd.CheckType = 0 then 1 else -1 end * cd.promotion_sum) as PromotionSum,
	-- Долевое участие маркетингового товара %
	case when cmn.CommonPromotionSum is not null and cmn.CommonPromotionSum <> 0 
		then sum(case when cd.CheckType = 0 then 1 else -1 end * cd.promotion_sum) 
			/ cmn.CommonPromotionSum * 100 
		else 0 end as PromotionParticipationPercentage,

	-- Cумма бонусов от реализованной наценки
	sum(case when cd.CheckType = 0 then 1 else -1 end * cd.MarkupBonusSum) as MarkupBonusSum,
	-- Cумма бонусов от реализованной наценки
	sum(case when cd.CheckType = 0 then 1 else -1 end * cd.JunkBonusSum) as JunkBonusSum,
	-- Cумма бонусов за продажу маркетинговых товаров
	sum(case when cd.CheckType = 0 then 1 else -1 end * cd.EmployeeBonusSum) as EmployeeBonusSum,

	-- расчитываем усредненый коэффициент участия
	sum(case when cd.RevenueShare > 0 then cd.RevenueShare else 0 end)
		/ case when sum(case when cd.RevenueShare > 0 then 1 else 0 end) > 0 then sum(case when cd.RevenueShare > 0 then 1 else 0 end) else 1 end RevenueShare,

	-- Итоговый бонус с учетом коэффициента участия
	sum(case when cd.is_internet_order = 0 then ROUND(case when cd.CheckType = 0 then 1 else -1 end
		* (cd.MarkupBonusSum + cd.JunkBonusSum + cd.EmployeeBonusSum) * cd.RevenueShare / 100.0, 2) else 0 end) as RevenueShareSum,

	-- Cумма интернет-заказов
	sum(case when cd.is_internet_order = 1 then case when cd.CheckType = 0 then 1 else -1 end * (cd.RetailSum - cd.DiscountSum) else 0 end) as InternetOrderSum
from Cashiers c
	left join Checks cd on cd.LoginId = c.Id
	left join Addresses a on a.id = cd.AddressId
	left join (select sum(case when cd.is_internet_order = 0 then case when cd.CheckType = 0
	 				then 1 else -1 end * (cd.RetailSum - cd.DiscountSum) else 0 end) as CommonRevenueSum,
				sum(case when cd.is_internet_order = 0 then case when cd.CheckType = 0
 					then 1 else -1 end * (cd.promotion_sum) else 0 end) as CommonPromotionSum,
				sum(case when cd.CheckType = 0 then 1 else -1 end * CONVERT(cd.discount_bonus_sales, SIGNED)) as TotalBonusSales,
				sum(case when cd.is_internet_order = 0 then case when cd.CheckType = 0
 					then 1 else -1 end * (cd.priority_sum) else 0 end) as CommonPrioritySum
				from Cashiers c
					left join Checks cd on cd.LoginId = c.Id
					left join Addresses a on a.id = cd.AddressId
					where cd.Status = 0
					and cd.Hidden = 0
				and cd.Date >= @begin
				and cd.Date < @end
				and a.Id in @selectedAddresses
	) as cmn on true
	left join (select cl.DocId CheckId, round(sum(cl.Quantity)) as Quantity
				from CheckLines cl 
				group by cl.DocId) as q on q.CheckId = cd.Id
where cd.Status = 0
	and cd.Hidden = 0
	and cd.Date >= @begin
	and cd.Date < @end
	and (@cashierId = -1 OR c.Id = @cashierId)
	" + condition + @"
group by c.name, cmn.CommonRevenueSum, cmn.CommonPromotionSum, cmn.CommonPrioritySum, cmn.TotalBonusSales";

            // Dapper binds the arrays to the IN lists. End is moved to the start of the following
            // day, so checks from the whole End date pass the exclusive upper bound.
            return session.Connection.Query<CashiersReportLine>(sql,
                new {
                    begin = Begin.Value.Date,
                    end = End.Value.Date.AddDays(1),
                    selectedAddresses,
                    selectedUsers,
                    cashierId = CashierId
                })
                .ToList();
        }
    }
}
