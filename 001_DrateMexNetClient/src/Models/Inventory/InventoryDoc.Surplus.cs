/*
 * Brings surplus goods found at an address into stock. Posting adds each line's quantity to its
 * lot as an income move, totals the supplier and retail sums, closes the document and logs the
 * post. Deleting works only while the document is opened: each line's marking actions and the line
 * go, then the document is hidden and the deletion logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Tools;
using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Log;
using NHibernate;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// A surplus document («Излишки»): goods found beyond the stock; posting brings them into the
	/// lots of the lines.
	/// </summary>
	public class InventoryDoc : SimpleDoc
	{
		protected InventoryDoc()
		{
		}

		public InventoryDoc(Address address, App app, Login login) : base(app, login)
		{
			Address = address;
		}

		public override Address Address { get; set; }
		public virtual string Comment { get; set; }
		public virtual DateTime? CloseDate { get; set; }
		// Set on posting, for the goods reports.
		public virtual decimal? SupplySum { get; set; }
		public virtual decimal? RetailSum { get; set; }
		public virtual IList<InventoryLine> Lines { get; set; } = new List<InventoryLine>();

		public override string DisplayName => "Излишки";
		public override InventoryDocType GetDocType() => InventoryDocType.Inventory;
		public override bool IsNotPosted => Status == DocStatus.Opened;
		public override IList<BaseLine> GetLines() => Lines.Cast<BaseLine>().ToList();

		public virtual void Post(ISession session)
		{
			// A closed document throws here, so its lines are never brought into stock twice.
			if (!IsNotPosted)
				throw new EndUserException($"Документ {this} уже проведен");
			foreach (var line in Lines)
				StockMoves.Save(session, StockMoves.Income(this, line.Stock, line.Quantity));
			// Line sums are null when a cost is null; the nullable Sum skips those, and an empty
			// document gives 0.
			SupplySum = Lines.Sum(x => x.SupplierSum);
			RetailSum = Lines.Sum(x => x.RetailSum);
			Status = DocStatus.Closed;
			CloseDate = SystemTime2.Now();
			IsNew = true;
			session.Update(this);
			session.Save(new ClientDocumentLog(this, DocumentLogAction.Post));
		}

		// An unposted surplus moved nothing: its lines go and the document is hidden.
		public virtual void Delete(ISession session)
		{
			if (!IsNotPosted)
				throw new EndUserException($"Документ {this} проведен, удаление невозможно");
			foreach (var line in Lines.ToArray()) {
				SgtinAction.DeleteDocumentLine(session, line);
				session.Delete(line);
			}
			Lines.Clear();
			Hide(session);
			session.Save(new ClientDocumentLog(this, DocumentLogAction.Deleted));
		}
	}
}
