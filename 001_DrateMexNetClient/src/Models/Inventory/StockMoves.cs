using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.NHibernate;
using NHibernate;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// The stock moves shared by the stock documents. Each returns the rows to write (the lot,
	/// its StockLog, the reserve record), so one rule serves the sync and the async sessions.
	/// </summary>
	internal static class StockMoves
	{
		/// <summary>
		/// Goods a posted document held leave the lot: the reserve is spent, and a negative
		/// reserve record brings the document's reserves to zero.
		/// </summary>
		public static List<object> Spend(BaseDoc doc, Stock stock, decimal quantity)
		{
			stock.ReservedQuantity -= quantity;
			stock.IsNew = true;
			return new List<object> {
				stock,
				new StockLog(stock.Id, nameof(Stock.ReservedQuantity), stock.ReservedQuantity),
				new StockReserve(stock, doc, -quantity),
				Action(doc, stock, quantity, false)
			};
		}

		/// <summary>
		/// Goods come into the free quantity of a lot (surplus, a receipt, a cancelled posting).
		/// </summary>
		public static List<object> Income(BaseDoc doc, Stock stock, decimal quantity)
		{
			stock.Quantity += quantity;
			stock.IsNew = true;
			return new List<object> { stock, new StockLog(stock.Id, nameof(Stock.Quantity), stock.Quantity), Action(doc, stock, quantity, true) };
		}

		/// <summary>
		/// Free goods leave a lot without a reserve (a shortage found by a stocktaking, a cancelled posting).
		/// </summary>
		public static List<object> Outcome(BaseDoc doc, Stock stock, decimal quantity)
		{
			stock.SetQuantityNoValidate(stock.Quantity - quantity);
			stock.IsNew = true;
			return new List<object> { stock, new StockLog(stock.Id, nameof(Stock.Quantity), stock.Quantity), Action(doc, stock, quantity, false) };
		}

		/// <summary>
		/// The lot's ledger row (StockAction) for a move by the document: the goods reports count TypeChange 0
		/// (NoChange) as goods in, any other as goods out.
		/// </summary>
		public static StockAction Action(BaseDoc doc, Stock stock, decimal quantity, bool income)
			=> new StockAction(doc.GetDocType() switch {
				InventoryDocType.Waybill => ActionType.Waybill,
				InventoryDocType.Writeoff => ActionType.Writeoff,
				InventoryDocType.Return => ActionType.Return,
				InventoryDocType.Shipping => ActionType.Shipping,
				InventoryDocType.Displacement => ActionType.Displacement,
				InventoryDocType.Inventory => ActionType.Inventory,
				InventoryDocType.Inventory2 => ActionType.Inventory2,
				InventoryDocType.Unpacking => ActionType.Unpacking,
				InventoryDocType.Quarantine => ActionType.Quarantine,
				InventoryDocType.Reassessment => ActionType.Reassessment,
				var type => throw new System.ArgumentException($"{type} does not move goods"),
			}, income ? ActionTypeChange.NoChange : ActionTypeChange.Dec, stock, doc, quantity, 0);

		/// <summary>
		/// A document gives back what it reserved, e.g. when its line or the document goes.
		/// </summary>
		public static List<object> Release(BaseDoc doc, Stock stock, decimal quantity)
		{
			var (log, reserve) = stock.Release(doc, quantity);
			stock.IsNew = true;
			return new List<object> { stock, log, reserve };
		}

		public static void Save(ISession session, IEnumerable<object> items)
		{
			foreach (var item in items.Where(x => x != null))
				session.SaveOrUpdate(item);
		}

		public static async Task Save(ISessionAsync session, IEnumerable<object> items)
		{
			foreach (var item in items.Where(x => x != null))
				await session.Save(item);
		}

		/// <summary>
		/// Deletes an unposted document: each line gives back the goods it reserved and its marking codes, then the
		/// document is hidden (for the sync) and the deletion logged.
		/// </summary>
		public static async Task DeleteUnposted<TLine>(BaseDoc doc, ISessionAsync session, IList<TLine> lines, System.Func<TLine, Stock> stock)
			where TLine : BaseLine
		{
			if (!doc.IsNotPosted)
				throw new Helpers.EndUserException($"Документ {doc} проведен, удаление невозможно");
			foreach (var line in lines.ToArray()) {
				await Save(session, Release(doc, stock(line), line.Quantity));
				await SgtinAction.DeleteDocumentLine(session, line);
				await session.Delete(line);
			}
			lines.Clear();
			await doc.Hide(session);
			await session.Save(new Log.ClientDocumentLog(doc, DocumentLogAction.Deleted));
		}
	}
}
