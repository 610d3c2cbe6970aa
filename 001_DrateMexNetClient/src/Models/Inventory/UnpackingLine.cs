using DrateMex.Contract;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// One opened pack: a pack of the source lot is reserved until posting, DstStock is the lot
	/// of single units made from it. The line's costs are those of the units of one pack, the Src
	/// costs those of the pack, so the goods reports count what rounding the unit price added.
	/// </summary>
	public class UnpackingLine : BaseLine
	{
		protected UnpackingLine()
		{
		}

		public UnpackingLine(UnpackingDoc doc, Stock srcStock, Stock dstStock, out StockLog log, out StockReserve reserve)
		{
			Stock.Copy(srcStock, this);
			Doc = doc;
			SrcStock = srcStock;
			DstStock = dstStock;
			WaybillLineId = srcStock.WaybillLineId;
			SrcSupplierCost = srcStock.SupplierCost;
			SrcRetailCost = srcStock.RetailCost;
			SupplierCost = dstStock.SupplierCost * dstStock.Multiplicity;
			RetailCost = dstStock.RetailCost * dstStock.Multiplicity;
			Quantity = 1;
			(log, reserve) = srcStock.Reserve(doc, Quantity);
		}

		public virtual UnpackingDoc Doc { get; set; }
		public virtual Stock SrcStock { get; set; }
		public virtual Stock DstStock { get; set; }
		public virtual decimal? SrcSupplierCost { get; set; }
		public virtual decimal? SrcRetailCost { get; set; }
		public override BaseDoc Owner => Doc;
		public override Stock GetStock() => SrcStock;
	}
}
