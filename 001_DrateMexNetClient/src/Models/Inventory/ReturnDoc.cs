using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Log;
using DrateMex.Net.Client.Models.Print;
using Common.NHibernate;
using Common.Tools;
using NHibernate;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// A return of goods to the supplier (or to an own counterparty). Lines reserve the goods;
	/// posting spends the reserves on the date the supplier accepted them.
	/// </summary>
	public class ReturnDoc : SimpleDoc, ITorg12Doc
	{
		protected ReturnDoc()
		{
		}

		public ReturnDoc(Address address, App app, Login login) : base(app, login)
		{
			Address = address;
		}

		public ReturnDoc(Address address, App app, Login login, Supplier supplier) : this(address, app, login)
		{
			UpdateSupplier(supplier);
		}

		public override Address Address { get; set; }
		public virtual Supplier Supplier { get; set; }
		public virtual Company Company { get; set; }
		public virtual string SupplierName { get; set; }
		// The name of a supplier the user keyed in, which the goods reports show when no supplier is chosen.
		public virtual string UserSupplierName { get; set; }
		// Scheme of the tracking system the return is reported by: 415 or 417.
		public virtual int NumberShemaReturn { get; set; }
		// The waybill and the period the returned goods were picked from.
		public virtual Guid? WaybillId { get; set; }
		public virtual DateTime? BeginDate { get; set; }
		public virtual DateTime? EndDate { get; set; }
		[SnakeCase]
		public virtual DateTime? SupplierPostDate { get; set; }
		// Receiver and place of activity typed by the user for a repeated sending.
		public virtual string EditedReceiverId { get; set; }
		public virtual string EditedSubjectId { get; set; }
		public virtual string Comment { get; set; }
		public virtual bool IsCreatedByUser { get; set; } = true;
		public virtual bool IsOtherApp { get; set; }
		public virtual DateTime? CloseDate { get; set; }
		public virtual decimal SupplierSum { get; set; }
		public virtual decimal RetailSum { get; set; }
		public virtual int LinesCount { get; set; }
		public virtual IList<ReturnLine> Lines { get; set; } = new List<ReturnLine>();

		public virtual string AddressName => Address?.Name;
		public override string DisplayName => "Возврат поставщику";
		public override InventoryDocType GetDocType() => InventoryDocType.Return;
		public override bool IsNotPosted => Status == DocStatus.Opened;
		public override IList<BaseLine> GetLines() => Lines.Cast<BaseLine>().ToList();
		public override string OutTo => SupplierName;

		public virtual void UpdateSupplier(Supplier supplier)
		{
			Supplier = supplier;
			Company = null;
			SupplierName = supplier?.FullName;
		}

		public virtual void UpdateCompany(Company company)
		{
			Company = company;
			Supplier = null;
			SupplierName = company?.Name;
		}

		public virtual void UpdateStat()
		{
			SupplierSum = Lines.Sum(x => x.SupplierSum);
			RetailSum = Lines.Sum(x => x.RetailSum);
			LinesCount = Lines.Count;
		}

		public virtual (ReturnLine, StockLog, StockReserve) AddLine(Stock stock, decimal quantity)
		{
			var line = new ReturnLine(this, stock, quantity, out var log, out var reserve);
			Lines.Add(line);
			UpdateStat();
			return (line, log, reserve);
		}

		// Adds the line and writes it with the stock move.
		public virtual ReturnLine AddLine(ISession session, Stock stock, decimal quantity)
		{
			var (line, log, reserve) = AddLine(stock, quantity);
			session.Save(line);
			session.SaveNotNull(log);
			session.SaveNotNull(reserve);
			session.Update(stock);
			session.Update(this);
			return line;
		}

		public virtual async Task DeleteLine(Config.Config config, ISessionAsync session, ReturnLine line)
		{
			await StockMoves.Save(session, StockMoves.Release(this, line.Stock, line.Quantity));
			await SgtinAction.DeleteDocumentLine(session, line);
			Lines.Remove(line);
			await session.Delete(line);
			UpdateStat();
		}

		/// <summary>
		/// Cuts the lines to what the marking scan allows (a line left with nothing goes); the cut
		/// goods go back to the free quantity. A null map changes nothing.
		/// </summary>
		public virtual void UpdateQuantity(ISession session, Dictionary<BaseLine, uint> quantities)
		{
			if (quantities == null)
				return;
			foreach (var line in Lines.ToArray()) {
				var pair = quantities.FirstOrDefault(x => x.Key.Id == line.Id);
				if (pair.Key == null || pair.Value >= line.Quantity)
					continue;
				StockMoves.Save(session, StockMoves.Release(this, line.Stock, line.Quantity - pair.Value));
				if (pair.Value == 0) {
					SgtinAction.DeleteDocumentLine(session, line);
					Lines.Remove(line);
					session.Delete(line);
				}
				else {
					line.Quantity = pair.Value;
					session.Update(line);
				}
			}
			UpdateStat();
		}

		private List<object> Close(DateTime supplierPostDate)
		{
			if (!IsNotPosted)
				throw new EndUserException($"Документ {this} уже проведен");
			var items = Lines.SelectMany(x => StockMoves.Spend(this, x.Stock, x.Quantity)).ToList();
			SupplierPostDate = supplierPostDate;
			Status = DocStatus.Closed;
			CloseDate = SystemTime2.Now();
			IsNew = true;
			items.Add(this);
			items.Add(new ClientDocumentLog(this, DocumentLogAction.Post));
			return items;
		}

		public virtual void Post(ISession session, DateTime supplierPostDate)
			=> StockMoves.Save(session, Close(supplierPostDate));

		public virtual Task Post(ISessionAsync session, DateTime supplierPostDate)
			=> StockMoves.Save(session, Close(supplierPostDate));

		// Makes the codes of the return ready to be sent to the tracking system again.
		public virtual async Task ResetSendingHS(ISessionAsync session)
		{
			await SgtinAction.ResetSendingHS(session, this);
			IsNew = true;
			await session.Save(this);
		}

		public virtual async Task Delete(Config.Config config, ISessionAsync session)
		{
			if (!IsNotPosted)
				throw new EndUserException($"Документ {this} проведен, удаление невозможно");
			foreach (var line in Lines.ToArray())
				await DeleteLine(config, session, line);
			await Hide(session);
			await session.Save(new ClientDocumentLog(this, DocumentLogAction.Deleted));
		}
	}
}
