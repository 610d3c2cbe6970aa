using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.Tools;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Log;
using DrateMex.Net.Client.ViewModels;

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
					doc.IsNew = true;
					items.Add(doc);
					items.Add(new ClientDocumentLog(doc, DocumentLogAction.Post, login.Id, 0));
					await StockMoves.Save(session, items);
				}
				await session.Commit();
			}
		}

		public virtual Task Delete(Config.Config config, ISessionAsync session)
		{
			return StockMoves.DeleteUnposted(this, session, Lines, x => x.SrcStock);
		}
	}
}
