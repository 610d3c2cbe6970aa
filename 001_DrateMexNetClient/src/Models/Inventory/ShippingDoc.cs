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
using DrateMex.Net.Client.Models.Print;
using NHibernate;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// A shipping invoice: goods sold to a company or sent to another address of the company.
	/// Lines reserve the goods; posting spends the reserves.
	/// </summary>
	public class ShippingDoc : SimpleDoc, ITorg12Doc
	{
		protected ShippingDoc()
		{
		}

		public ShippingDoc(Address address, App app, Login login) : base(app, login)
		{
			Address = address;
		}

		public override Address Address { get; set; }
		public virtual Company ShipTo { get; set; }
		public virtual Address ShipToAddress { get; set; }
		public virtual string ExternalNumberdoc { get; set; }
		// The seller pays no VAT: lines carry none.
		public virtual bool Envd { get; set; }
		public virtual string Comment { get; set; }
		public virtual bool IsCreatedByUser { get; set; }
		// Made at another workstation and received by the sync.
		public virtual bool IsOtherApp { get; set; }
		public virtual DateTime? CloseDate { get; set; }
		// The sum of the lines, under the name the document's view and the goods reports read.
		public virtual decimal Amount { get; set; }
		public virtual decimal RetailAmount { get; set; }
		public virtual decimal? SupplyAmount { get; set; }
		// The kind the goods reports open the document as.
		public virtual InventoryDocType DocType { get; set; } = InventoryDocType.Shipping;
		public virtual int LinesCount { get; set; }
		public virtual IList<ShippingLine> Lines { get; set; } = new List<ShippingLine>();

		public override string DisplayName => "Расходная накладная";
		public override InventoryDocType GetDocType() => InventoryDocType.Shipping;
		public override bool IsNotPosted => Status == DocStatus.Opened;
		public override IList<BaseLine> GetLines() => Lines.Cast<BaseLine>().ToList();
		public override string OutTo => ShipTo?.Name ?? ShipToAddress?.Name;

		public virtual void UpdateStat()
		{
			Amount = Lines.Sum(x => x.Amount);
			RetailAmount = Lines.Sum(x => x.RetailSum);
			SupplyAmount = Lines.Sum(x => x.SupplierSum);
			LinesCount = Lines.Count;
		}

		// A document made here by the user, numbered and saved.
		public virtual void CreateInsideClient(ISession session, App app, Login login)
		{
			IsCreatedByUser = true;
			Create(session, app, login);
		}

		public virtual (ShippingLine, StockLog[], StockReserve[]) AddLine(Stock stock, decimal price, uint quantity)
		{
			var line = new ShippingLine(this, stock, price, quantity, out var logs, out var reserves);
			Lines.Add(line);
			UpdateStat();
			return (line, logs, reserves);
		}

		public virtual async Task DeleteLine(Config.Config config, ISessionAsync session, ShippingLine line)
		{
			await StockMoves.Save(session, StockMoves.Release(this, line.Stock, line.Quantity));
			await SgtinAction.DeleteDocumentLine(session, line);
			Lines.Remove(line);
			await session.Delete(line);
			UpdateStat();
		}

		private List<object> Close(Login login)
		{
			if (!IsNotPosted)
				throw new EndUserException($"Документ {this} уже проведен");
			var items = Lines.SelectMany(x => StockMoves.Spend(this, x.Stock, x.Quantity)).ToList();
			Status = DocStatus.Closed;
			CloseDate = SystemTime2.Now();
			IsNew = true;
			items.Add(this);
			items.Add(new ClientDocumentLog(this, DocumentLogAction.Post, login.Id, 0));
			return items;
		}

		public virtual void Post(ISession session, Login login) => StockMoves.Save(session, Close(login));

		public virtual Task Post(ISessionAsync session, Login login) => StockMoves.Save(session, Close(login));

		/// <summary>
		/// A posted invoice is not reopened: it is hidden and its goods go back into reserve under
		/// a new unposted copy, which is returned. Codes already sent to the tracking system stop
		/// this.
		/// </summary>
		public virtual ShippingDoc Unpost(ISession session, App app, Login login)
		{
			if (IsNotPosted)
				throw new EndUserException($"Документ {this} не проведен");
			if (SgtinAction.HasSendSgtins(session, this))
				throw new EndUserException("Распроведение невозможно, по документу КИЗ (коды маркировки) были отправлены в ИС Честный знак!");
			SafeHide();
			var doc = new ShippingDoc(Address, app, login) {
				ShipTo = ShipTo,
				ShipToAddress = ShipToAddress,
				ExternalNumberdoc = ExternalNumberdoc,
				Envd = Envd,
				Comment = Comment,
				AccountingDate = AccountingDate,
				IsCreatedByUser = IsCreatedByUser
			};
			doc.Create(session, app, login);
			foreach (var line in Lines) {
				StockMoves.Save(session, StockMoves.Income(this, line.Stock, line.Quantity));
				var (newLine, logs, reserves) = doc.AddLine(line.Stock, line.Price, (uint)line.Quantity);
				session.Save(newLine);
				session.SaveEach(logs);
				session.SaveEach(reserves);
				SgtinAction.Move(session, line, newLine);
			}
			session.Update(this);
			session.Update(doc);
			return doc;
		}

		/// <summary>
		/// The receipt waybill of the target address for the goods of this invoice, priced with
		/// the markups of that address; it is left for the target to post.
		/// </summary>
		public virtual void CreateWaybillBasedShippingDoc(ISession session, Settings settings, App app, Login login)
		{
			if (ShipToAddress == null)
				return;
			var waybill = new Waybill {
				Address = ShipToAddress,
				AddressName = ShipToAddress.Name,
				DocumentDate = Date,
				WriteTime = SystemTime2.Now(),
				ProviderDocumentId = String.IsNullOrEmpty(ExternalNumberdoc) ? NumberDoc : ExternalNumberdoc,
				SupplierName = Address?.Name,
				IsCreatedByUser = true
			};
			foreach (var line in Lines) {
				var waybillLine = new WaybillLine();
				Stock.Copy(line, waybillLine);
				waybillLine.Id = Guid.Empty;
				waybillLine.Stock = null;
				waybillLine.Waybill = waybill;
				waybillLine.SupplierCost = line.Price;
				waybillLine.SupplierCostWithoutNds = line.Nds == null ? line.Price : (line.Price * 100 / (100 + line.Nds.Value)).Round(2);
				waybillLine.Amount = line.Amount;
				waybillLine.NdsAmount = line.NdsAmount;
				waybill.Lines.Add(waybillLine);
			}
			waybill.Calculate(settings);
			waybill.Create(session, app, login);
			session.SaveEach(waybill.Lines);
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
