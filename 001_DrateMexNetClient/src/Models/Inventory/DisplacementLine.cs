using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// Goods moved between two addresses: reserved on the source lot until posting; DstStock is
	/// the lot they become at the target address.
	/// </summary>
	public class DisplacementLine : BaseLine
	{
		protected DisplacementLine()
		{
		}

		// Reserves the quantity on the source lot until the document is posted.
		public DisplacementLine(DisplacementDoc doc, Stock srcStock, decimal quantity, out StockLog log, out StockReserve reserve)
		{
			if (quantity <= 0)
				throw new EndUserException("Неверное количество");
			Stock.Copy(srcStock, this);
			Doc = doc;
			SrcStock = srcStock;
			WaybillLineId = srcStock.WaybillLineId;
			(log, reserve) = srcStock.Reserve(doc, quantity);
			Quantity = quantity;
		}

		public virtual DisplacementDoc Doc { get; set; }
		public virtual Stock SrcStock { get; set; }
		public virtual Stock DstStock { get; set; }
		public virtual string Unit { get; set; }
		public virtual decimal SupplierSum => (SupplierCost ?? 0) * Quantity;
		public virtual decimal SupplierSumWithoutNds => (SupplierCostWithoutNds ?? 0) * Quantity;
		public virtual decimal RetailSum => (RetailCost ?? 0) * Quantity;
		public override BaseDoc Owner => Doc;
		public override Stock GetStock() => SrcStock;
	}
}
