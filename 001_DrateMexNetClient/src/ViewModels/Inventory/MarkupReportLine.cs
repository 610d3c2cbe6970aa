using System;
using System.Collections.Generic;
using System.Linq;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	// One address and day of the markup report: sales (Out, by checks) against receipts (In, by
	// waybills); either side may be missing for the day.
	public class MarkupReportLine
	{
		[Style]
		public bool IsTotal { get; set; }

		public string AddressName { get; set; }
		public uint AddressId { get; set; }
		public DateTime? Date { get; set; }

		public decimal? SupplySumOut { get; set; }
		public decimal? SummOut { get; set; }
		public int? DocCountOut { get; set; }
		public decimal? SupplySumIn { get; set; }
		public decimal? SummIn { get; set; }
		public int? DocCountIn { get; set; }

		public decimal? MarkupOut => SummOut - SupplySumOut;
		public decimal? MarkupIn => SummIn - SupplySumIn;
		public decimal? MarkupPercentOut => Percent(SummOut, SupplySumOut);
		public decimal? MarkupPercentIn => Percent(SummIn, SupplySumIn);

		// Markup over the supplier price: retail 120 on supply 100 gives 20.00; null without a supply sum.
		private static decimal? Percent(decimal? retail, decimal? supply)
		{
			if (supply.GetValueOrDefault() == 0 || retail == null)
				return null;
			return Math.Round((retail.Value - supply.Value) / supply.Value * 100, 2);
		}

		// The rows as given (ordered by address and day), each address closed by its subtotal,
		// then the grand total over every row.
		public static List<MarkupReportLine> MakeTotal(List<MarkupReportLine> lines)
		{
			var result = new List<MarkupReportLine>();
			foreach (var group in lines.GroupBy(x => x.AddressId)) {
				result.AddRange(group);
				result.Add(Sum($"Итого по {group.First().AddressName}", group));
			}
			result.Add(Sum("Итого", lines));
			return result;
		}

		private static MarkupReportLine Sum(string name, IEnumerable<MarkupReportLine> lines)
		{
			return new MarkupReportLine {
				IsTotal = true,
				AddressName = name,
				SupplySumOut = lines.Sum(x => x.SupplySumOut),
				SummOut = lines.Sum(x => x.SummOut),
				DocCountOut = lines.Sum(x => x.DocCountOut),
				SupplySumIn = lines.Sum(x => x.SupplySumIn),
				SummIn = lines.Sum(x => x.SummIn),
				DocCountIn = lines.Sum(x => x.DocCountIn),
			};
		}
	}
}
