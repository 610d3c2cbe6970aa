using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.Tools;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Log;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// The record of packs opened to sell single units (made by the cash box). Posting spends the
	/// reserved packs and makes the unit lots available.
	/// </summary>
	public class UnpackingDoc : SimpleDoc
	{
		protected UnpackingDoc()
		{
		}

		public UnpackingDoc(Address address, App app, Login login) : base(app, login)
		{
			Address = address;
		}

		public override Address Address { get; set; }
		public virtual DateTime? CloseDate { get; set; }
		// Set on posting, for the goods reports: the packs opened and the units made of them.
		public virtual decimal? SrcSupplySum { get; set; }
		public virtual decimal? SrcRetailSum { get; set; }
		public virtual decimal? SupplySum { get; set; }
		public virtual decimal? RetailSum { get; set; }
		public virtual IList<UnpackingLine> Lines { get; set; } = new List<UnpackingLine>();

		public override string DisplayName => "Распаковка";
		public override InventoryDocType GetDocType() => InventoryDocType.Unpacking;
		public override bool IsNotPosted => Status == DocStatus.Opened;
		public override IList<BaseLine> GetLines() => Lines.Cast<BaseLine>().ToList();

		// Writes the line; a scanned code of the opened pack is confirmed on it.
		public virtual async Task AddLine(ISessionAsync session, UnpackingLine line, string sgtin)
		{
			Lines.Add(line);
			await session.Save(line);
			if (!String.IsNullOrEmpty(sgtin))
				await SgtinAction.CreateConfirmSgtinActionsForDocLine(session, this, line, new List<string> { sgtin });
		}

		public virtual async Task Post(ISessionAsync session)
		{
			if (!IsNotPosted)
				throw new EndUserException($"Документ {this} уже проведен");
			foreach (var line in Lines) {
				await StockMoves.Save(session, StockMoves.Spend(this, line.SrcStock, line.Quantity));
				// The units made of the opened packs come in.
				if (line.DstStock != null)
					await session.Save(StockMoves.Action(this, line.DstStock, line.Quantity * line.DstStock.Multiplicity, true));
				if (line.DstStock?.Status == StockStatus.InTransit) {
					line.DstStock.Status = StockStatus.Available;
					line.DstStock.IsNew = true;
					await session.Save(line.DstStock);
					await session.Save(new StockLog(line.DstStock.Id, nameof(Stock.Status), line.DstStock.Status));
				}
			}
			SrcSupplySum = Lines.Sum(x => x.SrcStock.SupplierCost * x.Quantity);
			SrcRetailSum = Lines.Sum(x => x.SrcStock.RetailCost * x.Quantity);
			SupplySum = Lines.Sum(x => x.DstStock?.SupplierCost * x.DstStock?.Quantity);
			RetailSum = Lines.Sum(x => x.DstStock?.RetailCost * x.DstStock?.Quantity);
			Status = DocStatus.Closed;
			CloseDate = SystemTime2.Now();
			IsNew = true;
			await session.Save(this);
			await session.Save(new ClientDocumentLog(this, DocumentLogAction.Post));
		}

		public virtual Task Delete(Config.Config config, ISessionAsync session)
		{
			return StockMoves.DeleteUnposted(this, session, Lines, x => x.SrcStock);
		}
	}
}
