using DrateMex.Contract;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// One opened pack: a pack of the source lot is reserved until posting, DstStock is the lot
	/// of single units made from it.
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
			Quantity = 1;
			(log, reserve) = srcStock.Reserve(doc, Quantity);
		}

		public virtual UnpackingDoc Doc { get; set; }
		public virtual Stock SrcStock { get; set; }
		public virtual Stock DstStock { get; set; }
		public override BaseDoc Owner => Doc;
		public override Stock GetStock() => SrcStock;
	}
}
