/*
 * Creates a write-off line and changes its quantity. Both keep the lot's reserve for the document
 * equal to the line's quantity and hand back the stock logs and reserves these steps produce.
 */
using System.Collections.Generic;
using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Models.Inventory
{
	public partial class WriteoffLine
	{
		public WriteoffLine(WriteoffDoc doc, Stock stock, decimal quantity, out StockLog log, out StockReserve reserve)
		{
			// The check comes before anything is copied or reserved, so a rejected quantity leaves
			// the lot untouched.
			if (quantity <= 0)
				throw new EndUserException("Неверное количество");
			Stock.Copy(stock, this);
			Doc = doc;
			Stock = stock;
			WaybillLineId = stock.WaybillLineId;
			(log, reserve) = stock.Reserve(doc, quantity);
			Quantity = quantity;
		}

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
			// The old quantity is released before the new one is reserved on the same lot and
			// document.
			var (log, reserve) = Stock.Release(Doc, Quantity);
			CollectionHelper.AddNotNull(logs, log);
			CollectionHelper.AddNotNull(reserves, reserve);
			(log, reserve) = Stock.Reserve(Doc, quantity);
			CollectionHelper.AddNotNull(logs, log);
			CollectionHelper.AddNotNull(reserves, reserve);
			Quantity = quantity;
			OnPropertyChanged(nameof(Quantity));
			return (logs.ToArray(), reserves.ToArray());
		}
	}
}
