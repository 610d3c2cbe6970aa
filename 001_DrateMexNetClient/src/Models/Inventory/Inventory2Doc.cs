using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.Tools;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.Log;
using DrateMex.Net.Client.Models.Print;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// A stocktaking: each line compares the counted goods (FactQuantity) with the recorded ones
	/// (free plus reserved). Posting brings surplus in, takes shortage out and writes off the codes
	/// of marked goods that were not found.
	/// </summary>
	public class Inventory2Doc : SimpleDoc, IInventoryActDoc, IWriteoffActDoc
	{
		public Inventory2Doc()
		{
		}

		public Inventory2Doc(Address address, App app, Login login) : base(app, login)
		{
			Address = address;
		}

		public override Address Address { get; set; }
		public virtual Inventory2Type Type { get; set; }
		public virtual string Comment { get; set; }
		public virtual DateTime? CloseDate { get; set; }
		public virtual decimal? SurplusSum { get; set; }
		public virtual decimal? DeficitSum { get; set; }
		// The surplus less the shortage, at retail and at supplier prices, for the goods reports.
		public virtual decimal? DifferenceRetailSum { get; set; }
		public virtual decimal? SupplySum { get; set; }
		public virtual IList<Inventory2Line> Lines { get; set; } = new List<Inventory2Line>();

		public virtual string AddressName => Address?.Name;
		public virtual string ReasonName => "Инвентаризация";
		public override string DisplayName => "Инвентаризация";
		public override InventoryDocType GetDocType() => InventoryDocType.Inventory2;
		public override bool IsNotPosted => Status == DocStatus.Opened;
		public override IList<BaseLine> GetLines() => Lines.Cast<BaseLine>().ToList();

		public virtual void UpdateStat()
		{
			SurplusSum = Lines.Where(x => x.DifferenceQuantity > 0).Sum(x => x.DifferenceRetailSum);
			DeficitSum = -Lines.Where(x => x.DifferenceQuantity < 0).Sum(x => x.DifferenceRetailSum);
			DifferenceRetailSum = Lines.Sum(x => x.DifferenceRetailSum);
			SupplySum = Lines.Sum(x => x.DifferenceQuantity * (x.SupplierCost ?? 0));
			OnPropertyChanged(nameof(SurplusSum));
			OnPropertyChanged(nameof(DeficitSum));
		}

		/// <summary>
		/// A line for goods found that have no lot at the address, taken from the catalogue.
		/// </summary>
		public virtual Inventory2Line AddLine(Product product, Catalog catalog, Producer producer, int quantity,
			NotifyValue<decimal?> retailCost)
		{
			var line = new Inventory2Line(this, quantity) {
				Product = product.Name,
				ProductGuidId = product.GuidId,
				CatalogGuidId = catalog.GuidId,
				Producer = producer?.Name,
				ProducerId = producer?.Id,
				VitallyImportant = catalog.VitallyImportant,
				RetailCost = retailCost.Value
			};
			Lines.Add(line);
			UpdateStat();
			return line;
		}

		/// <summary>
		/// Takes the recorded quantities from the current lots; true when any of them changed
		/// since the lines were filled. With notify the changed lines are announced to the grid.
		/// </summary>
		public virtual bool UpdateStock(IStatelessSession session, bool notify)
		{
			var ids = Lines.Where(x => x.Stock != null && !x.StockIsNew).Select(x => x.Stock.Id).ToArray();
			var stocks = session.Query<Stock>().Where(x => ids.Contains(x.Id)).ToList().ToDictionary(x => x.Id);
			var changed = false;
			foreach (var line in Lines.Where(x => x.Stock != null && stocks.ContainsKey(x.Stock.Id))) {
				var stock = stocks[line.Stock.Id];
				var recorded = stock.Quantity + stock.ReservedQuantity;
				if (line.Quantity == recorded)
					continue;
				line.Quantity = recorded;
				changed = true;
				if (notify) {
					line.OnPropertyChanged(nameof(line.Quantity));
					line.OnPropertyChanged(nameof(line.DifferenceQuantity));
				}
			}
			if (changed)
				UpdateStat();
			return changed;
		}

		/// <summary>
		/// Names of the unfinished outgoing documents of the address (empty when none): a
		/// stocktaking waits until they are posted, received or deleted.
		/// </summary>
		public static string GetOpenDocsForAddress(IStatelessSession session, Address address, App app)
		{
			var docs = new List<BaseDoc>();
			docs.AddRange(session.Query<WriteoffDoc>().Where(x => x.Address == address && !x.Hidden && x.Status == DocStatus.Opened));
			docs.AddRange(session.Query<ReturnDoc>().Where(x => x.Address == address && !x.Hidden && x.Status == DocStatus.Opened));
			docs.AddRange(session.Query<ShippingDoc>().Where(x => x.Address == address && !x.Hidden && x.Status == DocStatus.Opened));
			docs.AddRange(session.Query<ReassessmentDoc>().Where(x => x.Address == address && !x.Hidden && x.Status == DocStatus.Opened));
			docs.AddRange(session.Query<QuarantineDoc>().Where(x => x.Address == address && !x.Hidden && x.Status == DocStatus.Opened));
			docs.AddRange(session.Query<DisplacementDoc>().Where(x => x.Address == address && !x.Hidden && x.Status == DisplacementDocStatus.New));
			return docs.Implode(x => $"{x.DisplayName} {x}", ", ");
		}

		/// <summary>
		/// A document needs lines, and every line added from the catalogue a counted quantity.
		/// </summary>
		public static bool Validate(ViewModels.SlimScreen screen, Inventory2Doc doc)
		{
			var error = !doc.Lines.Any() ? "Документ не содержит строк"
				: doc.Lines.Select(x => x[nameof(Inventory2Line.FactQuantityForEdit)]).FirstOrDefault(x => x != null);
			if (error == null)
				return true;
			screen.Manager.Warning(error);
			return false;
		}

		// Stock moves of the count; the new lots of catalogue lines come first so they get ids.
		private (List<Stock>, List<object>) Close()
		{
			if (!IsNotPosted)
				throw new EndUserException($"Документ {this} уже проведен");
			var created = new List<Stock>();
			var items = new List<object>();
			foreach (var line in Lines) {
				var difference = line.DifferenceQuantity;
				if (line.Stock == null) {
					if (line.FactQuantity <= 0)
						continue;
					var stock = new Stock();
					Stock.Copy(line, stock);
					stock.Address = Address;
					stock.AddressName = Address?.Name;
					stock.Status = StockStatus.Available;
					stock.Quantity = 0;
					stock.IsNew = true;
					line.Stock = stock;
					created.Add(stock);
				}
				if (difference > 0)
					items.AddRange(StockMoves.Income(this, line.Stock, difference));
				else if (difference < 0)
					items.AddRange(StockMoves.Outcome(this, line.Stock, -difference));
				items.Add(line);
			}
			Status = DocStatus.Closed;
			CloseDate = SystemTime2.Now();
			IsNew = true;
			items.Add(this);
			items.Add(new ClientDocumentLog(this, DocumentLogAction.Post));
			return (created, items);
		}

		// Marked lines counted short: their lot's codes not confirmed by the count.
		private IEnumerable<Inventory2Line> ShortMarkedLines()
			=> Lines.Where(x => x.IsMarking && x.Stock != null && x.DifferenceQuantity < 0);

		/// <summary>
		/// Posts the count; true when codes of missing marked goods were written off for the
		/// tracking system.
		/// </summary>
		public virtual bool Post(ISession session, Login login)
		{
			var (created, items) = Close();
			StockMoves.Save(session, created);
			StockMoves.Save(session, items);
			var writtenOff = false;
			foreach (var line in ShortMarkedLines()) {
				var stockId = line.Stock.Id;
				var confirmed = SgtinAction.LoadSgtinActions(session, line).Where(x => x.Confirmed).Select(x => x.Sgtin).ToList();
				var codes = session.Query<Sgtin>().Where(x => x.StockId == stockId && !x.Hidden).Select(x => x.Code).ToList()
					.Except(confirmed).Take((int)(-line.DifferenceQuantity)).ToList();
				SgtinAction.CreateWriteoffSgtinActionsForInventoryDocLine(session, this, line, codes);
				writtenOff |= codes.Any();
			}
			return writtenOff;
		}

		public virtual async Task<bool> Post(ISessionAsync session, Login login)
		{
			var (created, items) = Close();
			await StockMoves.Save(session, created);
			await StockMoves.Save(session, items);
			var writtenOff = false;
			foreach (var line in ShortMarkedLines()) {
				var stockId = line.Stock.Id;
				var confirmed = (await SgtinAction.LoadSgtinActions(session, line).Where(x => x.Confirmed).ToList())
					.Select(x => x.Sgtin);
				var codes = (await session.Query<Sgtin>().Where(x => x.StockId == stockId && !x.Hidden).ToList())
					.Select(x => x.Code).Except(confirmed).Take((int)(-line.DifferenceQuantity)).ToList();
				await SgtinAction.CreateWriteoffSgtinActionsForInventoryDocLine(session, this, line, codes);
				writtenOff |= codes.Any();
			}
			return writtenOff;
		}

		/// <summary>
		/// Only the workstation that made the stocktaking deletes it; nothing was moved yet, so
		/// the lines go and the document is hidden.
		/// </summary>
		public virtual async Task Delete(ISessionAsync session, App app)
		{
			if (!IsNotPosted)
				throw new EndUserException($"Документ {this} проведен, удаление невозможно");
			if (app != null && UserId != app.Id)
				throw new EndUserException($"Удалить документ инвентаризации можно только в копии программы, в которой создан документ '{UserId}'");
			foreach (var line in Lines.ToArray()) {
				await SgtinAction.DeleteDocumentLine(session, line);
				await session.Delete(line);
			}
			Lines.Clear();
			await Hide(session);
		}
	}
}
