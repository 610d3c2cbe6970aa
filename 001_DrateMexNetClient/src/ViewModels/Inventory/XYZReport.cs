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
	public class XYZReportLine
	{
		public Guid ProductId { get; set; }
		public string Product { get; set; }
		public string Producer { get; set; }
		// Net sales of the period, the mean per month and its standard deviation.
		public decimal Quantity { get; set; }
		public decimal AverageQuantity { get; set; }
		public decimal Deviation { get; set; }
		// Coefficient of variation of the monthly sales, in %; null when the product sold nothing on balance.
		public decimal? Variation { get; set; }
		public string Category { get; set; }
	}

	/// <summary>
	/// XYZ analysis of demand: the net quantity each product sold at the chosen addresses per calendar month
	/// of the period (a month without sales counts as 0); a coefficient of variation up to 10 % is X (steady
	/// demand), up to 25 % Y, else Z.
	/// </summary>
	public class XYZReport : PeriodReport<XYZReportLine>
	{
		public const decimal XLimit = 10;
		public const decimal YLimit = 25;

		// The last six whole months.
		public XYZReport() : base(ThisMonth.AddMonths(-6), ThisMonth.AddDays(-1))
		{
			DisplayName = "XYZ-анализ";
		}

		private static DateTime ThisMonth => new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

		private class MonthSale
		{
			public Guid ProductId { get; set; }
			public string Product { get; set; }
			public string Producer { get; set; }
			public int Year { get; set; }
			public int Month { get; set; }
			public decimal Quantity { get; set; }
		}

		public override List<XYZReportLine> LoadData(IStatelessSession session)
		{
			var addressIds = Addresses2.GetValues().Select(x => x.Id).ToArray();
			if (addressIds.Length == 0 || End.Value < Begin.Value)
				return new List<XYZReportLine>();
			// Closed checks only; a return (CheckType other than 0) counts with a minus sign.
			var sql = @"
select cl.ProductGuidId as ProductId,
	max(cl.Product) as Product,
	max(cl.Producer) as Producer,
	year(c.Date) as Year,
	month(c.Date) as Month,
	sum(case when c.CheckType = 0 then 1 else -1 end * cl.Quantity) as Quantity
from Checks c
	join CheckLines cl on cl.DocId = c.Id
where c.Status = 0
	and c.Hidden = 0
	and c.Date >= @begin
	and c.Date < @end
	and c.AddressId in @addressIds
group by cl.ProductGuidId, year(c.Date), month(c.Date)";
			var sales = session.Connection.Query<MonthSale>(sql, new {
				begin = Begin.Value.Date,
				end = End.Value.Date.AddDays(1),
				addressIds
			}).ToList();
			var months = (End.Value.Year - Begin.Value.Year) * 12 + End.Value.Month - Begin.Value.Month + 1;
			return sales.GroupBy(x => x.ProductId)
				.Select(x => Classify(x.First().Product, x.First().Producer, x.Key, x.Select(y => y.Quantity), months))
				.OrderBy(x => x.Category)
				.ThenBy(x => x.Variation)
				.ThenBy(x => x.Product)
				.ToList();
		}

		// The months absent from sales (no sales) are the zeros up to the count of months.
		public static XYZReportLine Classify(string product, string producer, Guid productId, IEnumerable<decimal> sales, int months)
		{
			var values = sales.ToList();
			values.AddRange(Enumerable.Repeat(0m, Math.Max(0, months - values.Count)));
			var average = values.Average();
			var deviation = (decimal)Math.Sqrt(values.Average(x => (double)((x - average) * (x - average))));
			var variation = average > 0 ? Math.Round(deviation / average * 100, 2) : (decimal?)null;
			return new XYZReportLine {
				ProductId = productId,
				Product = product,
				Producer = producer,
				Quantity = values.Sum(),
				AverageQuantity = Math.Round(average, 2),
				Deviation = Math.Round(deviation, 2),
				Variation = variation,
				Category = variation == null ? "Z" : variation <= XLimit ? "X" : variation <= YLimit ? "Y" : "Z"
			};
		}
	}
}
