using System;
using Common.Tools;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Models.Inventory
{
	public enum ActionType
	{
		Check = 0,
		Reassessment = 1,
		CheckReturn = 2,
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
			StockId = stock.Id;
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
		public virtual long RowId { get; set; }
		public virtual ActionType ActionType { get; set; }
		public virtual ActionTypeChange TypeChange { get; set; }
		public virtual DateTime ActionDate { get; set; }
		public virtual Guid StockId { get; set; }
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
