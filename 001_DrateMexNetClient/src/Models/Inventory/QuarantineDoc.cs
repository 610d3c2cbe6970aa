/*
 * Moves goods of a lot into quarantine. The line constructor reserves the goods on the source lot,
 * and AddLine hands back the line, log and reserve for the caller to save. Close spends each
 * reserve and creates a new lot of status Quarantine holding the line's quantity, then gathers
 * everything into one list that either Post overload saves. Unpost hides a posted document and
 * returns the source goods to their lots under a fresh unposted copy. Delete works only while the
 * document is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.Tools;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Log;
using Common.NHibernate;
using NHibernate;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// A move of goods to quarantine (suspected quality, a notice of the regulator). Lines reserve
	/// the goods; posting moves them to lots of status Quarantine, which cannot be sold.
	/// </summary>
	public class QuarantineDoc : SimpleDoc
	{
		public QuarantineDoc()
		{
		}

		public QuarantineDoc(Address address, App app, Login login) : base(app, login)
		{
			Address = address;
		}

		public override Address Address { get; set; }
		public virtual string Reason { get; set; }
		public virtual string SupplierDocNumber { get; set; }
		public virtual string Comment { get; set; }
		public virtual bool IsOtherApp { get; set; }
		public virtual DateTime? CloseDate { get; set; }
		public virtual decimal? SupplierSum { get; set; }
		public virtual decimal? RetailSum { get; set; }
		public virtual IList<QuarantineLine> Lines { get; set; } = new List<QuarantineLine>();

		public override string DisplayName => "Перемещение в карантин";
		public override InventoryDocType GetDocType() => InventoryDocType.Quarantine;
		/// <summary>
		/// Only Opened counts as unposted; any other status blocks Close and Delete and allows
		/// Unpost.
		/// </summary>
		public override bool IsNotPosted => Status == DocStatus.Opened;
		public override IList<BaseLine> GetLines() => Lines.Cast<BaseLine>().ToList();

		public virtual void UpdateStat()
		{
			// Enumerable.Sum over decimal? skips nulls and gives 0 for no lines, so lines priced
			// 10 and null total 10.
			SupplierSum = Lines.Sum(x => x.SupplierSum);
			RetailSum = Lines.Sum(x => x.RetailSum);
		}

		public virtual (QuarantineLine, StockLog, StockReserve) AddLine(Stock srcStock, decimal quantity, string comment)
		{
			// Nothing is written here; the line, log and reserve are saved by whoever calls, as
			// Unpost does.
			var line = new QuarantineLine(this, srcStock, quantity, comment, out var log, out var reserve);
			Lines.Add(line);
			UpdateStat();
			return (line, log, reserve);
		}

		public virtual async Task DeleteLine(Config.Config config, ISessionAsync session, QuarantineLine line)
		{
			// The reserve is released before the line leaves Lines, and UpdateStat runs last so
			// the totals drop by the removed line.
			await StockMoves.Save(session, StockMoves.Release(this, line.SrcStock, line.Quantity));
			await SgtinAction.DeleteDocumentLine(session, line);
			Lines.Remove(line);
			await session.Delete(line);
			UpdateStat();
		}

		// The reserved goods leave the source lot for a new lot of status Quarantine.
		private List<object> Close()
		{
			if (!IsNotPosted)
				throw new EndUserException($"Документ {this} уже проведен");
			var items = new List<object>();
			foreach (var line in Lines) {
				items.AddRange(StockMoves.Spend(this, line.SrcStock, line.Quantity));
				// The new lot starts at zero and is then given the line's quantity. Prices and
				// markup come from the source lot.
				var dst = new Stock(line.SrcStock, StockStatus.Quarantine, 0, line.SrcStock.RetailCost, line.SrcStock.RetailMarkup);
				dst.Quantity = line.Quantity;
				line.DstStock = dst;
				items.Add(dst);
				items.Add(StockMoves.Action(this, dst, line.Quantity, true));
				items.Add(line);
			}
			Status = DocStatus.Closed;
			CloseDate = SystemTime2.Now();
			IsNew = true;
			items.Add(this);
			items.Add(new ClientDocumentLog(this, DocumentLogAction.Post));
			return items;
		}

		/// <summary>
		/// Both overloads share Close, so the posted check and the status change happen before
		/// saving, and a throw in Close saves nothing.
		/// </summary>
		public virtual void Post(ISession session) => StockMoves.Save(session, Close());

		public virtual Task Post(ISessionAsync session) => StockMoves.Save(session, Close());

		/// <summary>
		/// A posted move is not reopened: it is hidden, the goods leave quarantine back to their
		/// source lots and are reserved again by a new unposted copy, which is returned.
		/// </summary>
		public virtual QuarantineDoc Unpost(ISession session, App app, Login login)
		{
			if (IsNotPosted)
				throw new EndUserException($"Документ {this} не проведен");
			SafeHide();
			var doc = new QuarantineDoc(Address, app, login) {
				Reason = Reason,
				SupplierDocNumber = SupplierDocNumber,
				Comment = Comment,
				AccountingDate = AccountingDate
			};
			doc.Create(session, app, login);
			foreach (var line in Lines) {
				// A line with no quarantine lot has nothing to take back out, so only the source
				// income is written.
				if (line.DstStock != null)
					StockMoves.Save(session, StockMoves.Outcome(this, line.DstStock, line.Quantity));
				// The goods return to the source lot before the copy's line reserves them again.
				StockMoves.Save(session, StockMoves.Income(this, line.SrcStock, line.Quantity));
				var (newLine, log, reserve) = doc.AddLine(line.SrcStock, line.Quantity, line.Comment);
				session.Save(newLine);
				session.SaveNotNull(log);
				session.SaveNotNull(reserve);
				SgtinAction.Move(session, line, newLine);
			}
			session.Update(this);
			session.Update(doc);
			return doc;
		}

		public virtual async Task Delete(Config.Config config, ISessionAsync session)
		{
			if (!IsNotPosted)
				throw new EndUserException($"Документ {this} проведен, удаление невозможно");
			// DeleteLine removes from Lines, so looping over a snapshot avoids changing the list
			// while it is being enumerated.
			foreach (var line in Lines.ToArray())
				await DeleteLine(config, session, line);
			await Hide(session);
			await session.Save(new ClientDocumentLog(this, DocumentLogAction.Deleted));
		}
	}
}
