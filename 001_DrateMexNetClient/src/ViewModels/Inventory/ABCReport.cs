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
	public class ABCReportLine
	{
		public Guid ProductId { get; set; }
		public string Product { get; set; }
		public string Producer { get; set; }
		public decimal Quantity { get; set; }
		public decimal Sum { get; set; }
		// Share of the product in the period's revenue and the running share with the products above it, in %.
		public decimal Share { get; set; }
		public decimal CumulativeShare { get; set; }
		public string Category { get; set; }
	}

	/// <summary>
	/// ABC analysis of sales: the products sold at the chosen addresses in the period, by revenue (returns
	/// subtracted) from the largest; the products that make the first 80 % of the revenue are A, the next
	/// 15 % B, the rest (and those with no net revenue) C.
	/// </summary>
	public class ABCReport : PeriodReport<ABCReportLine>
	{
		public const decimal ALimit = 80;
		public const decimal BLimit = 95;

		public ABCReport() : base(DateTime.Today.AddMonths(-3), DateTime.Today)
		{
			DisplayName = "ABC-анализ";
		}

		public override List<ABCReportLine> LoadData(IStatelessSession session)
		{
			var addressIds = Addresses2.GetValues().Select(x => x.Id).ToArray();
			if (addressIds.Length == 0)
				return new List<ABCReportLine>();
			// Closed checks only; a return (CheckType other than 0) counts with a minus sign, a line is sold at
			// its price, or at its retail cost when it has none.
			var sql = @"
select cl.ProductGuidId as ProductId,
	max(cl.Product) as Product,
	max(cl.Producer) as Producer,
	sum(case when c.CheckType = 0 then 1 else -1 end * cl.Quantity) as Quantity,
	sum(case when c.CheckType = 0 then 1 else -1 end * cl.Quantity * coalesce(cl.Price, cl.RetailCost, 0)) as Sum
from Checks c
	join CheckLines cl on cl.DocId = c.Id
where c.Status = 0
	and c.Hidden = 0
	and c.Date >= @begin
	and c.Date < @end
	and c.AddressId in @addressIds
group by cl.ProductGuidId";
			var items = session.Connection.Query<ABCReportLine>(sql, new {
				begin = Begin.Value.Date,
				end = End.Value.Date.AddDays(1),
				addressIds
			}).ToList();
			return Classify(items);
		}

		public static List<ABCReportLine> Classify(List<ABCReportLine> items)
		{
			items = items.OrderByDescending(x => x.Sum).ThenBy(x => x.Product).ToList();
			var total = items.Where(x => x.Sum > 0).Sum(x => x.Sum);
			var cumulative = 0m;
			foreach (var item in items) {
				if (item.Sum <= 0 || total == 0) {
					item.Category = "C";
					continue;
				}
				// The class comes from the running share before the product, so the largest product is always A.
				item.Category = cumulative < ALimit ? "A" : cumulative < BLimit ? "B" : "C";
				item.Share = Math.Round(item.Sum / total * 100, 2);
				cumulative += item.Sum / total * 100;
				item.CumulativeShare = Math.Round(cumulative, 2);
			}
			return items;
		}
	}
}
