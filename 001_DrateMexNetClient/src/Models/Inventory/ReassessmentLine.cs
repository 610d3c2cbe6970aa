using Common.NHibernate;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// A change of the retail price of a lot: the lot's goods are reserved until posting moves
	/// them to a new lot (DstStock) at RetailCost; SrcRetailCost keeps the old price.
	/// </summary>
	public class ReassessmentLine : BaseLine
	{
		protected ReassessmentLine()
		{
		}

		public ReassessmentLine(ReassessmentDoc doc, Stock srcStock, Stock dstStock)
		{
			Stock.Copy(srcStock, this);
			Doc = doc;
			SrcStock = srcStock;
			WaybillLineId = srcStock.WaybillLineId;
			SrcRetailCost = srcStock.RetailCost;
			RetailCost = dstStock.RetailCost;
			RetailMarkup = dstStock.RetailMarkup;
			Quantity = srcStock.Quantity;
		}

		public virtual ReassessmentDoc Doc { get; set; }
		public virtual Stock SrcStock { get; set; }
		public virtual Stock DstStock { get; set; }
		public virtual decimal? SrcRetailCost { get; set; }
		[Ignore]
		public virtual bool Selected { get; set; }
		public virtual decimal? SrcRetailSum => SrcRetailCost * Quantity;
		public virtual decimal? RetailSum => RetailCost * Quantity;
		public virtual decimal? DifferenceRetailSumSrc => RetailSum - SrcRetailSum;
		public override BaseDoc Owner => Doc;
		public override Stock GetStock() => SrcStock;
	}
}
