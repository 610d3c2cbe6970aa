using System;
using Common.NHibernate;
using Common.Tools;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Models.Inventory
{
	public enum ActionType
	{
		Check = 0,
		Reassessment = 1,
		CheckReturn = 2,
		// The stock documents' moves; these numbers are this client's own.
		Waybill = 3,
		Writeoff = 4,
		Return = 5,
		Shipping = 6,
		Displacement = 7,
		Inventory = 8,
		Inventory2 = 9,
		Unpacking = 10,
		Quarantine = 11,
	}

	// How the action changes the lot: nothing, decrease, increase.
	public enum ActionTypeChange
	{
		NoChange = 0,
		Dec = 1,
		Inc = 2,
	}

	/// <summary>
	/// A movement of a lot by a document, kept as the lot's ledger (table StockActions) and
	/// uploaded by the sync while IsNew; RowId keeps the order of writing.
	/// </summary>
	public partial class StockAction
	{
		public StockAction()
		{
		}

		public StockAction(ActionType actionType, ActionTypeChange typeChange, Stock stock, BaseDoc doc,
			decimal quantity, decimal discountSum)
		{
			ActionType = actionType;
			TypeChange = typeChange;
			ActionDate = SystemTime2.Now();
			this.stock = stock;
			DocId = doc.Id;
			DateDoc = doc.Date;
			NumberDoc = doc.NumberDoc;
			DisplayDoc = doc.DisplayName;
			FromIn = doc.FromIn;
			OutTo = doc.OutTo;
			UserId = doc.UserId;
			Quantity = quantity;
			RetailCost = stock.RetailCost;
			DiscountSum = discountSum;
			Multiplicity = stock.Multiplicity;
			IsNew = true;
		}

		public virtual Guid Id { get; set; }
		// Numbered by the database (the RowId migration), read by the sync.
		[Ignore]
		public virtual long RowId { get; set; }
		public virtual ActionType ActionType { get; set; }
		public virtual ActionTypeChange TypeChange { get; set; }
		public virtual DateTime ActionDate { get; set; }
		// A lot made by the same posting gets its id only when written: the action reads it then.
		private Stock stock;
		private Guid stockId;
		public virtual Guid StockId { get => stock?.Id ?? stockId; set { stockId = value; stock = null; } }
		public virtual Guid DocId { get; set; }
		public virtual DateTime DateDoc { get; set; }
		public virtual string NumberDoc { get; set; }
		public virtual string DisplayDoc { get; set; }
		public virtual string FromIn { get; set; }
		public virtual string OutTo { get; set; }
		public virtual uint? UserId { get; set; }
		public virtual decimal Quantity { get; set; }
		public virtual decimal? RetailCost { get; set; }
		public virtual decimal DiscountSum { get; set; }
		public virtual int Multiplicity { get; set; }
		public virtual bool IsNew { get; set; }
	}
}
