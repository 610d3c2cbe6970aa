using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.NHibernate;
using Common.Tools;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Log;

namespace DrateMex.Net.Client.Models
{
	/// <summary>
	/// A receipt waybill: goods that come in from a supplier, or from another address of the
	/// company. Posting turns every line into a stock lot of the address.
	/// </summary>
	public class Waybill : BaseDoc
	{
		private Settings settings;

		public Waybill()
		{
		}

		public virtual WaybillStatus Status { get; set; }
		public override Address Address { get; set; }
		public virtual string AddressName { get; set; }
		public virtual DocType DocType { get; set; } = DocType.Waybill;
		public virtual Supplier Supplier { get; set; }
		public virtual Supplier Seller { get; set; }
		public virtual string SupplierName { get; set; }
		// The own counterparty a user-made waybill came from.
		public virtual Guid? UserSupplierId { get; set; }
		public virtual string ProviderDocumentId { get; set; }
		public virtual uint? DownloadId { get; set; }
		public virtual DateTime DocumentDate { get; set; }
		public virtual DateTime WriteTime { get; set; }
		public virtual DateTime? AcceptDate { get; set; }
		public virtual bool IsCreatedByUser { get; set; }
		public virtual bool IsEditable { get; set; }
		public virtual bool IsRetailCostFixed { get; set; }
		public virtual bool IsAllMarkingConfirmed { get; set; }
		public virtual int LinesCount { get; set; }
		// Totals as the supplier declared them, and the ones the user typed over the computed.
		public virtual decimal? SupplierSum { get; set; }
		public virtual decimal? UserSum { get; set; }
		public virtual decimal? UserTaxSum { get; set; }
		public virtual decimal Sum { get; set; }
		public virtual decimal TaxSum { get; set; }
		public virtual decimal RetailSum { get; set; }
		// Average markup of the waybill in percent of the supplier sum.
		public virtual decimal? Markup { get; set; }
		public virtual IList<WaybillLine> Lines { get; set; } = new List<WaybillLine>();

		[Ignore]
		public virtual WaybillSettings WaybillSettings { get; set; }
		[Ignore]
		public virtual decimal DisplayedSum => UserSum ?? Sum;
		[Ignore]
		public virtual decimal DisplayedTaxSum => UserTaxSum ?? TaxSum;
		[Ignore]
		public virtual bool IsEditableOrCreatedByUser => IsEditable || IsCreatedByUser;
		[Ignore]
		public virtual string DisplayedText => $"№ {ProviderDocumentId} от {DocumentDate:d} ({SupplierName})";

		public override string DisplayName => DocType == DocType.Reject ? "Отказ" : "Накладная";
		public override InventoryDocType GetDocType() => InventoryDocType.Waybill;
		public override bool IsNotPosted => Status != WaybillStatus.Closed;
		// Waybill lines are not stock document lines: the marking screens load them apart.
		public override IList<BaseLine> GetLines() => new List<BaseLine>();
		public override string FromIn => SupplierName;

		/// <summary>
		/// Picks up the settings the waybill is priced with: the markups and the requisites of
		/// the address.
		/// </summary>
		public virtual void Init(Settings settings)
		{
			this.settings = settings;
			WaybillSettings = settings?.Waybills.FirstOrDefault(x => x.BelongsToAddress?.Id == Address?.Id);
		}

		public virtual void Init(NotifyValue<Settings> settings) => Init(settings.Value);

		/// <summary>
		/// Prices every line from the markups of the settings and totals the waybill.
		/// </summary>
		public virtual void Calculate(Settings settings)
		{
			Init(settings);
			Pricing();
		}

		/// <summary>
		/// Reprices the lines with the settings given to Init or Calculate (without them only the
		/// totals) and recomputes the sums.
		/// </summary>
		public virtual void Pricing()
		{
			var lines = Lines.Where(x => !x.Hidden).ToList();
			if (settings != null && Status != WaybillStatus.Closed && !IsRetailCostFixed)
				lines.Each(x => x.Calculate(settings, WaybillSettings, Address));
			LinesCount = lines.Count;
			Sum = lines.Sum(x => x.Amount ?? x.SupplierCost * x.Quantity ?? 0);
			TaxSum = lines.Sum(x => x.NdsAmount ?? 0);
			RetailSum = lines.Sum(x => x.RetailSum ?? 0);
			Markup = Sum == 0 ? (decimal?)null : ((RetailSum - Sum) / Sum * 100).Round(2);
			if (Status == WaybillStatus.Opened && settings != null)
				Status = WaybillStatus.Priced;
			IsNew = true;
		}

		/// <summary>
		/// True when the waybill has marked lines and every one has a confirmed code for each of its units.
		/// </summary>
		public virtual async Task<bool> DefineIsAllMarkingConfirmed(ISessionAsync session)
		{
			var marked = Lines.Where(x => !x.Hidden && x.IsMarking).ToList();
			foreach (var line in marked) {
				var confirmed = await SgtinAction.LoadSgtinActions(session, line).Count(x => x.Confirmed);
				if (confirmed < line.Quantity)
					return false;
			}
			return marked.Count > 0;
		}

		/// <summary>
		/// Brings the goods in: each visible line becomes a stock lot of the address carrying the
		/// line's goods and prices, on hold while its codes wait for the tracking system.
		/// </summary>
		public virtual async Task Post(ISessionAsync session)
		{
			if (!IsNotPosted)
				throw new EndUserException($"Накладная {DisplayedText} уже проведена");
			foreach (var line in Lines.Where(x => !x.Hidden && x.Quantity > 0)) {
				var stock = new Stock();
				Stock.Copy(line, stock);
				stock.Address = Address;
				stock.AddressName = Address?.Name;
				stock.WaybillId = Id;
				stock.WaybillLineId = line.Id;
				stock.WaybillNumber = ProviderDocumentId;
				stock.DocumentDate = DocumentDate;
				stock.SupplierId = Supplier?.Id;
				stock.SupplierFullName = Supplier?.FullName ?? SupplierName;
				stock.VitallyImportant = line.ActualVitallyImportant;
				stock.Quantity = line.Quantity;
				stock.SupplyQuantity = line.Quantity;
				stock.Status = line.IsMarking && !IsAllMarkingConfirmed ? StockStatus.OnHold : StockStatus.Available;
				stock.IsNew = true;
				await session.Save(stock);
				await session.Save(StockMoves.Action(this, stock, stock.Quantity, true));
				line.Stock = stock;
				await session.Save(line);
			}
			Status = WaybillStatus.Closed;
			AcceptDate = SystemTime2.Now();
			IsNew = true;
			await session.Save(this);
			// A waybill received by the sync was not made by a login here: it gets no log entry.
			if (LoginId != null && UserId != null)
				await session.Save(new ClientDocumentLog(this, DocumentLogAction.Post));
		}

		/// <summary>
		/// Only a waybill that did not bring goods in yet can go; its codes go with it.
		/// </summary>
		public virtual async Task Delete(ISessionAsync session, Settings settings)
		{
			if (!IsNotPosted)
				throw new EndUserException($"Накладная {DisplayedText} проведена, удаление невозможно");
			foreach (var line in Lines.Where(x => !x.Hidden)) {
				await SgtinAction.DeleteDocumentLine(session, line);
				await Sgtin.DeleteLine(session, line);
				line.Hidden = true;
				await session.Save(line);
			}
			await Hide(session);
			if (LoginId != null && UserId != null)
				await session.Save(new ClientDocumentLog(this, DocumentLogAction.Deleted));
		}
	}
}
