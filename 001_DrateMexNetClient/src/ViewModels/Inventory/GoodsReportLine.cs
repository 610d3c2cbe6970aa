/*
 * Holds one row of a goods movement report: the movement, counterparty and source document, money
 * totals, and percentages derived from them. Rows can be summed into a total row. Collect adds
 * only positive amounts, CollectSale adds every amount, and UpdatePercents then recomputes
 * discount and markup percentages from the sums.
 */
using System;
using DrateMex.Net.Client.Helpers;
using Common.Tools;
using DrateMex.Contract;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class GoodsReportLine : BaseNotify
	{
		[Style]
		public bool Bold { get; set; }

		public int Sort1 { get; set; }
		public int Sort2 { get; set; }
		public string MovementType { get; set; }
		public string Counterparty { get; set; }
		public string Document { get; set; }
		public DateTime? DocumentDate { get; set; }
		public string NumberDoc { get; set; }

		private string _description;
		/// <summary>
		/// Unless set, this is built from Document, NumberDoc and the short DocumentDate, with
		/// leading spaces as indent, and then cached, so later edits to those fields do not show.
		/// It stays null while Document is empty and is tried again on the next read.
		/// </summary>
		public string Description
		{
			get {
				if (_description != null)
					return _description;
				if (!string.IsNullOrEmpty(Document)) {
					_description = $"         {Document} №{NumberDoc} от {DocumentDate:d}";
				}
				return _description;
			}
			set { _description = value; }
		}

		public decimal? SupplierSum { get; set; }
		public decimal? StockSum { get; set; }
		public decimal? RetailSum { get; set; }
		public decimal? RetailMarkupPercent { get; set; }
		public decimal? RetailMarkup { get; set; }
		public decimal? FactSum { get; set; }
		public decimal? FreeSaleSum { get; set; }
		public decimal? DiscontPercent { get; set; }
		public decimal? Discont { get; set; }
		public Guid? Id { get; set; }
		public InventoryDocType? TypeDoc { get; set; }

		public override string ToString()
		{
			return Description;
		}
		/// <summary>
		/// A comparison with null is false, so null or non-positive amounts are skipped; StockSum
		/// 10 collecting -3 stays 10, and null collecting 5 becomes 5.
		/// </summary>
		public void Collect(GoodsReportLine item)
		{
			if (item.SupplierSum > 0)
				SupplierSum = SupplierSum.GetValueOrDefault() + item.SupplierSum;
			if (item.StockSum > 0)
				StockSum = StockSum.GetValueOrDefault() + item.StockSum;
			if (item.RetailSum > 0)
				RetailSum = RetailSum.GetValueOrDefault() + item.RetailSum;
			if (item.RetailMarkup > 0)
				RetailMarkup = RetailMarkup.GetValueOrDefault() + item.RetailMarkup;
			if (item.FactSum > 0)
				FactSum = FactSum.GetValueOrDefault() + item.FactSum;
			if (item.FreeSaleSum > 0)
				FreeSaleSum = FreeSaleSum.GetValueOrDefault() + item.FreeSaleSum;
			if (item.Discont > 0)
				Discont = Discont.GetValueOrDefault() + item.Discont;
		}

		public void CollectSale(GoodsReportLine item)
		{
			// There is no sign check, so negatives reduce the total; a null item amount turns the
			// sum null through lifted addition.
			SupplierSum = SupplierSum.GetValueOrDefault() + item.SupplierSum;
			StockSum = StockSum.GetValueOrDefault() + item.StockSum;
			RetailSum = RetailSum.GetValueOrDefault() + item.RetailSum;
			RetailMarkup = RetailMarkup.GetValueOrDefault() + item.RetailMarkup;
			FactSum = FactSum.GetValueOrDefault() + item.FactSum;
			FreeSaleSum = FreeSaleSum.GetValueOrDefault() + item.FreeSaleSum;
			Discont = Discont.GetValueOrDefault() + item.Discont;
		}

		/// <summary>
		/// Gives discount as a percent of retail and markup as a percent of supplier sum; StockSum
		/// 120 over SupplierSum 100 gives 20. A zero divisor leaves the old percent, and a null
		/// divisor passes the check and yields a null quotient.
		/// </summary>
		public void UpdatePercents()
		{
			var k = 100;
			if (RetailSum != 0)
				DiscontPercent = NullableHelper.Round(Discont / RetailSum * k, 2);
			if (SupplierSum != 0)
				RetailMarkupPercent = NullableHelper.Round((StockSum - SupplierSum) / SupplierSum * k, 2);
		}
	}
}
