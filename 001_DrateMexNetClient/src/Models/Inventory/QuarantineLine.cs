using System;
using System.Collections.Generic;
using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// Goods of a lot moved to quarantine: held in reserve on the source lot until posting moves
	/// them to a lot of status Quarantine (DstStock).
	/// </summary>
	public class QuarantineLine : BaseLine
	{
		protected QuarantineLine()
		{
		}

		public QuarantineLine(QuarantineDoc doc, Stock srcStock, decimal quantity, string comment,
			out StockLog log, out StockReserve reserve)
		{
			if (quantity <= 0)
				throw new EndUserException("Неверное количество");
			Stock.Copy(srcStock, this);
			Doc = doc;
			SrcStock = srcStock;
			WaybillLineId = srcStock.WaybillLineId;
			Comment = comment;
			(log, reserve) = srcStock.Reserve(doc, quantity);
			Quantity = quantity;
		}

		public virtual QuarantineDoc Doc { get; set; }
		public virtual Stock SrcStock { get; set; }
		public virtual Stock DstStock { get; set; }
		public virtual string Comment { get; set; }
		public virtual DateTime UpdateDate { get; set; }
		public virtual decimal? SupplierSum => SupplierCost * Quantity;
		public virtual decimal? SupplierSumWithoutNds => SupplierCostWithoutNds * Quantity;
		public virtual decimal? RetailSum => RetailCost * Quantity;
		public override BaseDoc Owner => Doc;
		public override Stock GetStock() => SrcStock;

		/// <summary>
		/// Releases the old quantity, then reserves the new one; the quantity changes only when
		/// both succeed.
		/// </summary>
		public virtual (StockLog[], StockReserve[]) UpdateQuantity(decimal quantity)
		{
			if (quantity <= 0)
				throw new EndUserException("Неверное количество");
			var logs = new List<StockLog>();
			var reserves = new List<StockReserve>();
			var (log, reserve) = SrcStock.Release(Doc, Quantity);
			CollectionHelper.AddNotNull(logs, log);
			CollectionHelper.AddNotNull(reserves, reserve);
			(log, reserve) = SrcStock.Reserve(Doc, quantity);
			CollectionHelper.AddNotNull(logs, log);
			CollectionHelper.AddNotNull(reserves, reserve);
			Quantity = quantity;
			OnPropertyChanged(nameof(Quantity));
			return (logs.ToArray(), reserves.ToArray());
		}
	}
}
