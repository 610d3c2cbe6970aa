/*
 * Reports discounts using one SQL query run through Dapper on the session's connection. The query
 * groups checks of the chosen addresses and period by address and discount type, keeping only
 * checks with Status 0, not hidden, and a non-zero discount. After the query, rows with no type
 * get a label, and a totals row summing all rows is appended. An empty address selection returns
 * an empty list before any SQL runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using Dapper;
using NHibernate;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class DiscountReportLine
	{
		public uint AddressId { get; set; }
		public string AddressName { get; set; }
		public Guid? DiscountTypeId { get; set; }
		public string DiscountType { get; set; }
		public int ChecksCount { get; set; }
		public int CardsCount { get; set; }
		public decimal RetailSum { get; set; }
		public decimal DiscountSum { get; set; }
		public decimal Sum { get; set; }
		/// <summary>
		/// For example, a RetailSum of 200 and a DiscountSum of 15 give 7.5. A RetailSum of 0 gives
		/// null instead of dividing by zero. The totals row computes its percent from its own
		/// summed values.
		/// </summary>
		public decimal? DiscountPercent => RetailSum == 0 ? (decimal?)null : Math.Round(DiscountSum / RetailSum * 100, 2);
	}

	/// <summary>
	/// Discounts given at the chosen addresses in the period: the closed checks with a discount, per address
	/// and discount type (a discount given without a type, by hand, is a row of its own), returns subtracted;
	/// the last row sums them all.
	/// </summary>
	public class DiscountReport : PeriodReport<DiscountReportLine>
	{
		public DiscountReport() : base(DateTime.Today.AddDays(-7), DateTime.Today)
		{
			DisplayName = "Отчет по скидкам";
		}

		public override List<DiscountReportLine> LoadData(IStatelessSession session)
		{
			var addressIds = Addresses2.GetValues().Select(x => x.Id).ToArray();
			// Returning early also keeps an empty list out of the `in @addressIds` expansion.
			if (addressIds.Length == 0)
				return new List<DiscountReportLine>();
			// CheckType 0 adds its sums and every other type subtracts them, so a sale with a
			// retail sum of 100 and a return of 40 give 60. count(*) counts returns as well.
			// max(dt.Name) is needed because the query groups by DiscountTypeId, not by the name.
			// CardsCount counts distinct non-null cards within the group.
			var sql = @"
select c.AddressId,
	a.Name as AddressName,
	c.DiscountTypeId,
	max(dt.Name) as DiscountType,
	count(*) as ChecksCount,
	count(distinct c.DiscountCardId) as CardsCount,
	sum(case when c.CheckType = 0 then 1 else -1 end * c.RetailSum) as RetailSum,
	sum(case when c.CheckType = 0 then 1 else -1 end * c.DiscountSum) as DiscountSum,
	sum(case when c.CheckType = 0 then 1 else -1 end * (c.RetailSum - c.DiscountSum)) as Sum
from Checks c
	join Addresses a on a.Id = c.AddressId
	left join DiscountTypes dt on dt.Id = c.DiscountTypeId
where c.Status = 0
	and c.Hidden = 0
	and c.DiscountSum <> 0
	and c.Date >= @begin
	and c.Date < @end
	and c.AddressId in @addressIds
group by c.AddressId, a.Name, c.DiscountTypeId
order by a.Name, max(dt.Name)";
			// end is the day after End, so checks from the whole end day are included.
			var items = session.Connection.Query<DiscountReportLine>(sql, new {
				begin = Begin.Value.Date,
				end = End.Value.Date.AddDays(1),
				addressIds
			}).ToList();
			// A null DiscountType comes from the left join when DiscountTypeId is null or has no
			// match.
			foreach (var item in items.Where(x => x.DiscountType == null))
				item.DiscountType = "Без типа скидки";
			// The totals row sums CardsCount across groups, so one card used under two discount
			// types is counted twice. Its AddressId is 0 and its DiscountTypeId is null.
			if (items.Count > 0)
				items.Add(new DiscountReportLine {
					AddressName = "Итого",
					ChecksCount = items.Sum(x => x.ChecksCount),
					CardsCount = items.Sum(x => x.CardsCount),
					RetailSum = items.Sum(x => x.RetailSum),
					DiscountSum = items.Sum(x => x.DiscountSum),
					Sum = items.Sum(x => x.Sum)
				});
			return items;
		}
	}
}
