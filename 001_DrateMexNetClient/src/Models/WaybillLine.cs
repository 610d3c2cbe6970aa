using System;
using System.Linq;
using System.Text.RegularExpressions;
using Common.NHibernate;
using Common.Tools;
using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Log;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.Models
{
	/// <summary>
	/// A line of a receipt waybill: the goods as the supplier sent them, the retail price the
	/// pharmacy sets from its markups, and the stock lot the line became once posted.
	/// </summary>
	public class WaybillLine : BaseLine
	{
		private static Regex gtinReg = new Regex(@"^\d{14}$");

		public virtual Waybill Waybill { get; set; }
		// The stock lot made from the line on posting (a mapped reference, not BaseLine's GetStock()).
		public new virtual Stock Stock { get; set; }
		public virtual Catalog Catalog { get; set; }

		public virtual string SupplierMnn { get; set; }
		public virtual string Unit { get; set; }
		public virtual string EAN13 { get; set; }
		public virtual int KatMark { get; set; }
		public virtual AcceptType AcceptType { get; set; }
		public virtual string ShipperId { get; set; }
		public virtual string StorageShelf { get; set; }
		public virtual string ShopWindow { get; set; }
		// Null: the supplier did not say, the catalog decides (ActualVitallyImportant).
		public new virtual bool? VitallyImportant { get; set; }
		public virtual bool WasMatchProduct { get; set; }
		public virtual bool WasMatchProducer { get; set; }

		public virtual uint ConfirmedQuantity { get; set; }
		public virtual bool Confirmed { get; set; }
		public virtual bool Unpacked { get; set; }

		public virtual decimal? Amount { get; set; }
		public virtual decimal? RegistryCost { get; set; }
		public virtual decimal? ProducerPriceWithNds { get; set; }
		public virtual DateTime? ProducerSaleDate { get; set; }
		// Price chain of vital drugs as declared by the supplier (the protocol of agreed prices).
		public virtual decimal? PrimaryWholesalePriceUsn { get; set; }
		public virtual decimal? PrimaryWholesalePriceWithoutNds { get; set; }
		public virtual decimal? PrimaryWholesalePriceNds { get; set; }
		public virtual decimal? PrimaryWholesaleMarkupPercent { get; set; }
		public virtual decimal? PrimaryWholesaleMarkupCurrency { get; set; }
		public virtual decimal? WholesalePriceUsn { get; set; }
		public virtual decimal? WholesalePriceWithoutNds { get; set; }
		public virtual decimal? WholesalePriceNds { get; set; }
		public virtual decimal? WholesaleMarkupPercent { get; set; }
		public virtual decimal? WholesaleMarkupCurrency { get; set; }
		// Retail price the supplier fixed; it wins over the markups.
		public virtual decimal? ServerRetailCost { get; set; }
		// Markup of the markup settings, and the one the rounded price really gives.
		public virtual decimal? RealRetailMarkup { get; set; }

		public virtual string InternetOrderId { get; set; }
		public virtual string InternetOrderPhone { get; set; }
		public virtual DateTime? InternetOrderDate { get; set; }

		// The line is open in the editor: pricing must not overwrite what the user typed.
		[Ignore]
		public virtual bool WaybillLatch { get; set; }
		// A special markup of the address applies to the goods.
		[Ignore]
		public virtual bool SpecialMarkUp { get; set; }

		[Ignore]
		public override bool IsMarking => KatMark != 0 && !String.IsNullOrEmpty(Gtin);
		[Ignore]
		public virtual bool ActualVitallyImportant => VitallyImportant ?? Catalog?.VitallyImportant ?? false;
		[Ignore]
		public virtual decimal? RetailSum => RetailCost * Quantity;
		// Truncated to kopecks as on the protocol of agreed prices: 100.00 at 10% gives 90.90.
		[Ignore]
		public virtual decimal? RetailCostWithoutNds => RetailCost == null ? null
			: Math.Truncate(RetailCost.Value * 100 / (100 + (Nds ?? 0)) * 100) / 100;

		public override bool IsUnpacked => Unpacked;

		public override BaseDoc Owner => Waybill;

		public override Stock GetStock() => Stock;

		public static bool IsMatchGtin(string gtin) => gtin != null && gtinReg.IsMatch(gtin.Trim());

		public virtual Product GetProduct(IStatelessSession session) => session.Query<Product>().FirstOrDefault(x => x.GuidId == ProductGuidId);

		public virtual Producer GetProducer(IStatelessSession session)
			=> ProducerId == null ? null : session.Get<Producer>(ProducerId.Value);

		/// <summary>
		/// A vital drug is priced on the producer price, other goods on the supplier price without
		/// VAT.
		/// </summary>
		public virtual decimal? GetBaseCost()
			=> ActualVitallyImportant ? ProducerCost ?? SupplierCostWithoutNds : SupplierCostWithoutNds;

		public virtual MarkupType GetMarkupType()
		{
			if (ActualVitallyImportant)
				return MarkupType.VitallyImportant;
			return Nds == 18 ? MarkupType.Nds18 : MarkupType.Over;
		}

		/// <summary>
		/// Sets the retail price from the markup of the address: retail = supplier price + base
		/// cost * markup% * (1 + VAT%), rounded as the settings say; a vital drug's markup is
		/// capped by MaxMarkup. VAT is left out under a non-VAT taxation unless the waybill
		/// settings include it for the goods' class. A price fixed by the supplier is kept.
		/// </summary>
		public virtual void Calculate(Settings settings, WaybillSettings waybillSettings, Address address)
		{
			SpecialMarkUp = false;
			if (ServerRetailCost != null) {
				RetailCost = ServerRetailCost;
				RealRetailMarkup = GetRealMarkup(waybillSettings);
				return;
			}
			var baseCost = GetBaseCost();
			if (WaybillLatch || baseCost == null || SupplierCost == null || address == null)
				return;
			var config = FindMarkup(settings, address, baseCost.Value);
			if (config == null)
				return;
			var markup = config.Markup;
			if (ActualVitallyImportant && config.MaxMarkup > 0 && markup > config.MaxMarkup)
				markup = config.MaxMarkup;
			RetailMarkup = markup;
			RetailCost = Stock.Round(SupplierCost + baseCost * markup / 100 * (1 + GetNds(waybillSettings) / 100m),
				settings.Rounding);
			RealRetailMarkup = GetRealMarkup(waybillSettings);
		}

		private MarkupConfig FindMarkup(Settings settings, Address address, decimal baseCost)
		{
			var special = settings.SpecialMarkups?.Find(address, ProductGuidId, Catalog, ProducerId);
			if (special?.MarkupAssortmentId != null) {
				var config = settings.Markups.Where(x => x.Type == MarkupType.Special
						&& x.MarkupAssortment?.Id == special.MarkupAssortmentId)
					.OrderBy(x => x.Begin)
					.FirstOrDefault(x => x.Begin <= baseCost && baseCost < x.End);
				if (config != null) {
					SpecialMarkUp = true;
					return config;
				}
			}
			var type = GetMarkupType();
			return settings.Markups.Where(x => x.Address?.Id == address.Id && x.Type == type)
				.OrderBy(x => x.Begin)
				.FirstOrDefault(x => x.Begin <= baseCost && baseCost < x.End);
		}

		private int GetNds(WaybillSettings waybillSettings)
		{
			if (waybillSettings?.Taxation == Taxation.Envd
				&& !(ActualVitallyImportant ? waybillSettings.IncludeNdsForVitallyImportant : waybillSettings.IncludeNds))
				return 0;
			return Nds ?? 10;
		}

		// markup = (retail - supplier) / (base * (1 + VAT)) * 100: 130/110/100/10% gives 18.18.
		private decimal? GetRealMarkup(WaybillSettings waybillSettings)
		{
			var baseCost = GetBaseCost();
			if (RetailCost == null || SupplierCost == null || baseCost == null || baseCost == 0)
				return null;
			return ((RetailCost - SupplierCost) / (baseCost * (1 + GetNds(waybillSettings) / 100m)) * 100).Round(2);
		}

		/// <summary>
		/// Sets a new GTIN on the line and on its stock lot, logging the change for the stock and
		/// the waybill so both are sent again.
		/// </summary>
		public virtual void UpdateGtin(ISession session, Login login, string gtin)
		{
			Gtin = gtin;
			if (String.IsNullOrEmpty(gtin))
				KatMark = 0;
			session.Update(this);
			if (Stock != null) {
				Stock.Gtin = gtin;
				Stock.KatMark = KatMark;
				Stock.IsNew = true;
				session.Update(Stock);
				session.Save(new StockLog(Stock.Id, nameof(Stock.Gtin), gtin));
				session.Save(new StockLog(Stock.Id, nameof(Stock.KatMark), KatMark));
			}
			Waybill.IsNew = true;
			var log = new ClientDocumentLog(Waybill, DocumentLogAction.UpdateGtin, login.Id, 0) {
				DocumentLine = Product,
				ActionDescription = gtin
			};
			session.Save(log);
		}

		public override string ToString() => Product;
	}
}
