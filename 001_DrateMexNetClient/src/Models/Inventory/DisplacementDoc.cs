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
using DrateMex.Net.Client.ViewModels;
using NHibernate;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// A move of goods to another address of the company: New (reserved here), Posted (sent:
	/// the reserves are spent and the sync hands the document to the target), Received (taken in
	/// at the target).
	/// </summary>
	public partial class DisplacementDoc : BaseDoc
	{
		public DisplacementDoc()
		{
		}

		public virtual DisplacementDocStatus Status { get; set; }
		public override Address Address { get; set; }
		public virtual Address DstAddress { get; set; }
		public virtual uint? SrcAddressId { get; set; }
		public virtual string SrcAddressName { get; set; }
		public virtual string DstAddressName { get; set; }
		public virtual decimal SupplierSum { get; set; }
		public virtual decimal RetailSum { get; set; }
		// Received from another address through the electronic exchange: it can only be accepted
		// or rejected.
		public virtual bool IsReadOnly { get; set; }
		public virtual bool IsOtherApp { get; set; }
		public virtual string Comment { get; set; }
		public virtual DateTime? CloseDate { get; set; }
		public virtual IList<DisplacementLine> Lines { get; set; } = new List<DisplacementLine>();

		public override string DisplayName => "Внутреннее перемещение";
		public override InventoryDocType GetDocType() => InventoryDocType.Displacement;
		public override bool IsNotPosted => Status == DisplacementDocStatus.New;
		public override IList<BaseLine> GetLines() => Lines.Cast<BaseLine>().ToList();
		public override string FromIn => SrcAddressName ?? Address?.Name;
		public override string OutTo => DstAddressName ?? DstAddress?.Name;

		public virtual (DisplacementLine, StockLog, StockReserve) AddLine(Stock srcStock, decimal quantity)
		{
			var line = new DisplacementLine(this, srcStock, quantity, out var log, out var reserve);
			Lines.Add(line);
			SupplierSum = Lines.Sum(x => x.SupplierSum);
			RetailSum = Lines.Sum(x => x.RetailSum);
			return (line, log, reserve);
		}

		public virtual async Task DeleteLine(ISessionAsync session, DisplacementLine line)
		{
			await StockMoves.Save(session, StockMoves.Release(this, line.SrcStock, line.Quantity));
			await SgtinAction.DeleteDocumentLine(session, line);
			Lines.Remove(line);
			await session.Delete(line);
			SupplierSum = Lines.Sum(x => x.SupplierSum);
			RetailSum = Lines.Sum(x => x.RetailSum);
		}

		/// <summary>
		/// Sends the documents: each is reloaded with its lines, its reserves are spent and it
		/// becomes Posted; the sync then delivers it to the target address.
		/// </summary>
		public static async Task Post(DisplacementDoc[] docs, Config.Config config, Login login, GQLClient client)
		{
			var ids = docs.Select(x => x.Id).ToArray();
			await using (var session = await Env.Current.SessionAsync()) {
				var loaded = await session.Query<DisplacementDoc>()
					.Fetch(x => x.Address)
					.Fetch(x => x.DstAddress)
					.FetchMany(x => x.Lines)
					.ThenFetch(x => x.SrcStock)
					.Where(x => ids.Contains(x.Id))
					.ToList();
				foreach (var doc in loaded.Distinct()) {
					if (!doc.IsNotPosted)
						throw new EndUserException($"Документ {doc} уже проведен");
					var items = doc.Lines.SelectMany(x => StockMoves.Spend(doc, x.SrcStock, x.Quantity)).ToList();
					doc.Status = DisplacementDocStatus.Posted;
					doc.CloseDate = SystemTime2.Now();
					doc.AcceptDate = doc.CloseDate;
					doc.IsNew = true;
					items.Add(doc);
					items.Add(new ClientDocumentLog(doc, DocumentLogAction.Post, login.Id, 0));
					await StockMoves.Save(session, items);
				}
				await session.Commit();
			}
		}

		/// <summary>
		/// Takes a sent move in at its target, an address this copy serves: each line's goods become a lot there
		/// (DstStock), copied from the sender's lot with the line's quantity; the move is Received at its close date,
		/// its confirmed codes wait for the marking system (SgtinAction.ToWaitConfirmSgtin) and it is no longer
		/// read-only, so the sync does not refuse it.
		/// </summary>
		public virtual void Receive(ISession session)
		{
			CheckSent();
			if (DstAddress?.Available != true)
				throw new EndUserException($"Документ {this} может получить только получатель {OutTo}");
			var items = new List<object>();
			foreach (var line in Lines) {
				var dst = new Stock(line.SrcStock, line.SrcStock.Status, 0, line.SrcStock.RetailCost, line.SrcStock.RetailMarkup);
				dst.Address = DstAddress;
				dst.AddressName = DstAddress.Name;
				dst.Quantity = line.Quantity;
				line.DstStock = dst;
				items.Add(dst);
				items.Add(StockMoves.Action(this, dst, line.Quantity, true));
				items.Add(line);
			}
			Status = DisplacementDocStatus.Received;
			CloseDate = SystemTime2.Now();
			IsReadOnly = false;
			IsNew = true;
			items.Add(this);
			StockMoves.Save(session, items);
			SgtinAction.ToWaitConfirmSgtin(session, SgtinAction.LoadSgtinActions(session, this)
				.Where(x => x.Confirmed && x.Status == SgtinActionStatus.New).ToList());
		}

		/// <summary>
		/// Takes back a sent move the target has not received: the goods return to the sender's lots into the
		/// move's reserve and it is New again. Codes already sent to the marking system stop this.
		/// </summary>
		public virtual void Unpost(ISession session)
		{
			CheckSent();
			if (SgtinAction.HasSendSgtins(session, this))
				throw new EndUserException("Распроведение невозможно, по документу КИЗ (коды маркировки) были отправлены в ИС Честный знак!");
			foreach (var line in Lines) {
				StockMoves.Save(session, StockMoves.Income(this, line.SrcStock, line.Quantity));
				var (log, reserve) = line.SrcStock.Reserve(this, line.Quantity);
				session.SaveNotNull(log);
				session.SaveNotNull(reserve);
			}
			Status = DisplacementDocStatus.New;
			CloseDate = null;
			IsNew = true;
			session.Update(this);
		}

		// Receive and Unpost take only a sent move, neither received nor still new.
		private void CheckSent()
		{
			if (Status != DisplacementDocStatus.Posted)
				throw new EndUserException(Status == DisplacementDocStatus.Received ? $"Документ {this} уже получен" : $"Документ {this} не проведен");
		}

		public virtual Task Delete(Config.Config config, ISessionAsync session)
		{
			return StockMoves.DeleteUnposted(this, session, Lines, x => x.SrcStock);
		}
	}
}
