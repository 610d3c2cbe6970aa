using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.NHibernate;
using Common.Tools;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Log;
using NHibernate;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// A reassessment: new retail prices for lots. Lines reserve the whole lot; posting moves the
	/// goods to new lots at the new price and records the reassessment on them.
	/// </summary>
	public partial class ReassessmentDoc : SimpleDoc
	{
		protected ReassessmentDoc()
		{
		}

		public ReassessmentDoc(Address address, App app, Login login) : base(app, login)
		{
			Address = address;
		}

		public override Address Address { get; set; }
		public virtual string Comment { get; set; }
		public virtual DateTime? CloseDate { get; set; }
		// Set on posting, for the goods reports: the goods at the supplier's and at the old and new retail prices.
		public virtual decimal? SupplySum { get; set; }
		public virtual decimal? SrcRetailSum { get; set; }
		public virtual decimal? RetailSum { get; set; }
		public virtual IList<ReassessmentLine> Lines { get; set; } = new List<ReassessmentLine>();

		public override string DisplayName => "Переоценка";
		public override InventoryDocType GetDocType() => InventoryDocType.Reassessment;
		public override bool IsNotPosted => Status == DocStatus.Opened;
		public override IList<BaseLine> GetLines() => Lines.Cast<BaseLine>().ToList();

		// The first save numbers the document, later ones write it.
		public virtual void Save(ISession session, Login login)
		{
			if (Id == Guid.Empty)
				Create(session, login.ActiveApp, login);
			else
				session.Update(this);
		}

		/// <summary>
		/// Reprices the lot src at the price of dst (a changed copy of it): the goods of the lot
		/// are reserved by the new line, which is written with the move.
		/// </summary>
		public virtual void AddLine(ISession session, Stock src, Stock dst)
		{
			var line = new ReassessmentLine(this, src, dst);
			var (log, reserve) = src.Reserve(this, line.Quantity);
			Lines.Add(line);
			session.Save(line);
			session.SaveNotNull(log);
			session.SaveNotNull(reserve);
			session.Update(src);
		}

		private List<object> Close()
		{
			if (!IsNotPosted)
				throw new EndUserException($"Документ {this} уже проведен");
			var items = new List<object>();
			foreach (var line in Lines) {
				items.AddRange(StockMoves.Spend(this, line.SrcStock, line.Quantity));
				var dst = new Stock(line.SrcStock, line.SrcStock.Status, 0, line.RetailCost, line.RetailMarkup);
				dst.Quantity = line.Quantity;
				line.DstStock = dst;
				items.Add(dst);
				items.Add(line);
			}
			SupplySum = Lines.Sum(x => x.SupplierCost * x.Quantity);
			SrcRetailSum = Lines.Sum(x => x.SrcRetailSum);
			RetailSum = Lines.Sum(x => x.RetailSum);
			Status = DocStatus.Closed;
			CloseDate = SystemTime2.Now();
			IsNew = true;
			items.Add(this);
			items.Add(new ClientDocumentLog(this, DocumentLogAction.Post));
			return items;
		}

		// The new lots are written first, so the actions that date the reassessment get their ids.
		private List<object> Actions()
			=> Lines.Select(x => (object)new StockAction(ActionType.Reassessment, ActionTypeChange.NoChange,
				x.DstStock, this, x.Quantity, 0)).ToList();

		public virtual void Post(ISession session)
		{
			StockMoves.Save(session, Close());
			StockMoves.Save(session, Actions());
		}

		public virtual async Task Post(ISessionAsync session)
		{
			await StockMoves.Save(session, Close());
			await StockMoves.Save(session, Actions());
		}

		public virtual Task Delete(Config.Config config, ISessionAsync session)
		{
			return StockMoves.DeleteUnposted(this, session, Lines, x => x.SrcStock);
		}
	}
}
