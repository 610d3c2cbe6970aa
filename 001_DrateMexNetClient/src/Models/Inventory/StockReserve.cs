using System;
using DrateMex.Contract;
using NHibernate;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// One reserve or release of a lot by a document: positive quantity reserves, negative
	/// releases, so the visible rows of a document sum to what it still holds.
	/// </summary>
	public class StockReserve : BaseSync
	{
		public StockReserve()
		{
		}

		public StockReserve(Stock stock, BaseDoc doc, decimal quantity)
		{
			StockId = stock.Id;
			DocId = doc.Id;
			DocType = doc.GetDocType();
			DisplayDoc = doc.DisplayName;
			NumberDoc = doc.NumberDoc;
			DateDoc = doc.Date;
			UserId = doc.UserId;
			Multiplier = stock.Multiplicity;
			Quantity = quantity;
			IsNew = true;
		}

		public virtual Guid Id { get; set; }
		public virtual Guid StockId { get; set; }
		public virtual Guid DocId { get; set; }
		public virtual InventoryDocType? DocType { get; set; }
		public virtual string DisplayDoc { get; set; }
		public virtual string NumberDoc { get; set; }
		public virtual DateTime DateDoc { get; set; }
		public virtual uint? UserId { get; set; }
		public virtual int Multiplier { get; set; }
		public virtual decimal Quantity { get; set; }

		public virtual InventoryDocType? GetDocType() => DocType;

		/// <summary>
		/// Drops every reserve row tying the lot to the document; the rows are hidden and marked
		/// changed so the server drops them too.
		/// </summary>
		public static void DeleteAllForStockAndDoc(ISession session, Stock stock, Guid docId)
		{
			session.CreateQuery("update StockReserve set Hidden = true, IsNew = true where StockId = :stockId and DocId = :docId")
				.SetParameter("stockId", stock.Id)
				.SetParameter("docId", docId)
				.ExecuteUpdate();
		}
	}
}
