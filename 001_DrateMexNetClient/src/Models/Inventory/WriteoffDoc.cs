/*
 * Holds a write-off document whose lines reserve goods on their lots, and turns those reserves
 * into spends on posting. Close refuses a posted document, builds every line's spend moves and
 * fixes the supply and retail sums. It then marks the document closed and stamps the close time.
 * It returns the moves together with the document and a journal record, and Post and
 * PostWithNewQuantities both save that list through StockMoves.Save. PostWithNewQuantities first
 * trims or drops lines and releases the difference, so Close spends only what is left. Delete
 * hands the unposted lines to StockMoves.DeleteUnposted.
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
using DrateMex.Net.Client.Models.Print;
using NHibernate;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// A write-off of goods (expired, damaged...). Lines reserve the goods; posting spends the
	/// reserves.
	/// </summary>
	public partial class WriteoffDoc : SimpleDoc, IWriteoffActDoc
	{
		protected WriteoffDoc()
		{
		}

		public WriteoffDoc(Address address, App app, Login login) : base(app, login)
		{
			Address = address;
		}

		public override Address Address { get; set; }
		public virtual Writeoff2Reason Reason { get; set; }
		public virtual string Comment { get; set; }
		public virtual bool IsOtherApp { get; set; }
		public virtual DateTime? CloseDate { get; set; }
		// Set on posting, for the goods reports.
		public virtual decimal? SupplySum { get; set; }
		public virtual decimal? RetailSum { get; set; }
		public virtual IList<WriteoffLine> Lines { get; set; } = new List<WriteoffLine>();

		public virtual string ReasonName => Reason?.Name;
		public virtual string AddressName => Address?.Name;
		public override string DisplayName => "Списание";
		public override InventoryDocType GetDocType() => InventoryDocType.WriteOff;
		public override bool IsNotPosted => Status == DocStatus.Opened;
		public override IList<BaseLine> GetLines() => Lines.Cast<BaseLine>().ToList();
		public override string OutTo => ReasonName;

		private List<object> Close(Login login)
		{
			if (!IsNotPosted)
				throw new EndUserException($"Документ {this} уже проведен");
			// Spend moves are built from the lines before Status changes; SelectMany flattens each
			// line's moves into one list.
			var items = Lines.SelectMany(x => StockMoves.Spend(this, x.Stock, x.Quantity)).ToList();
			SupplySum = Lines.Sum(x => x.SupplierSum);
			RetailSum = Lines.Sum(x => x.RetailSum);
			Status = DocStatus.Closed;
			CloseDate = SystemTime2.Now();
			IsNew = true;
			// The document and its Post journal record go in the same list as the moves, so one
			// Save stores them together.
			items.Add(this);
			items.Add(new ClientDocumentLog(this, DocumentLogAction.Post, login.Id, 0));
			return items;
		}

		public virtual Task Post(ISessionAsync session, Login login) => StockMoves.Save(session, Close(login));

		/// <summary>
		/// Posts with the quantities the marking scan allows (null: as they are): the part of a
		/// line not written off goes back to the free goods, a line left with nothing goes.
		/// </summary>
		public virtual void PostWithNewQuantities(ISession session, Login login, Dictionary<BaseLine, uint> quantities)
		{
			// ToArray takes a snapshot because Lines.Remove runs inside the loop.
			foreach (var line in Lines.ToArray()) {
				// Lines are matched by Id, not by reference; with quantities null or no matching
				// entry, pair is the default with a null Key.
				var pair = quantities?.FirstOrDefault(x => x.Key.Id == line.Id) ?? default;
				// Example: a line of 5 scanned as 3 releases 2 and keeps 3; scanned as 0 it
				// releases 5 and the line is deleted; scanned as 5 or more it stays untouched.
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
			// Close runs after the trimming, so the spends use the reduced quantities.
			StockMoves.Save(session, Close(login));
		}

		public virtual Task Delete(Config.Config config, ISessionAsync session)
		{
			return StockMoves.DeleteUnposted(this, session, Lines, x => x.Stock);
		}
	}
}
