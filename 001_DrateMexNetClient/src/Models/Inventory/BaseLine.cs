using System;
using Common.NHibernate;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// A document line: the goods copied from the stock lot (Stock.Copy) plus the document it
	/// belongs to.
	/// </summary>
	public abstract class BaseLine : BaseStock
	{
		private readonly Guid _tmpId = Guid.NewGuid();

		[Ignore]
		public abstract BaseDoc Owner { get; }

		public abstract Stock GetStock();

		// Stable identity of a line that is not saved yet.
		[Ignore]
		public virtual Guid TmpId => Id == Guid.Empty ? _tmpId : Id;

		[Ignore]
		public virtual Stock Stock => GetStock();

		public override bool IsMarking => GetStock()?.IsMarking ?? false;

		public override bool IsUnpacked => GetStock()?.Unpacked ?? false;

		public override bool GetIsStrictMarking() => GetStock()?.GetIsStrictMarking() ?? false;

		public virtual Guid WaybillLineId { get; set; }
		public virtual Guid ProductGuidId { get; set; }
		public virtual Guid CatalogGuidId { get; set; }
		public virtual uint? ProducerId { get; set; }
		public virtual string Barcode { get; set; }
		public virtual string SerialNumber { get; set; }
		public virtual string Period { get; set; }
		public virtual DateTime? Exp { get; set; }
		public virtual string Certificates { get; set; }
		public virtual DateTime? CertificateIssuedAt { get; set; }
		public virtual DateTime? CertificatesEndDate { get; set; }
		public virtual string BillOfEntryNumber { get; set; }
		public virtual int Multiplicity { get; set; } = 1;
		public virtual bool VitallyImportant { get; set; }
		public virtual string Gtin { get; set; }
		public virtual int? Nds { get; set; }
		public virtual decimal? NdsAmount { get; set; }
		public virtual decimal? ExciseTax { get; set; }
		public virtual decimal? TaxPerUnit { get; set; }
		public virtual decimal? ProducerCost { get; set; }
		public virtual decimal? SupplierCost { get; set; }
		public virtual decimal? SupplierCostWithoutNds { get; set; }
		public virtual decimal? RetailCost { get; set; }
		public virtual decimal? RetailMarkup { get; set; }

		/// <summary>
		/// Quantity of an opened pack shown as parts of the pack, e.g. 3 units of a pack of 10
		/// read "3/10"; a whole-pack line shows the plain number.
		/// </summary>
		public virtual string GetDisplayQuantity(decimal quantity)
		{
			if (Multiplicity > 1)
				return $"{quantity:0.###}/{Multiplicity}";
			return quantity.ToString("0.###");
		}

		/// <summary>
		/// Quantity in whole packs: 5 units of a pack of 10 give 0.5.
		/// </summary>
		public virtual decimal GetNormalizedQuantity(decimal quantity)
		{
			if (Multiplicity > 1)
				return Math.Round(quantity / Multiplicity, 3);
			return quantity;
		}
	}
}
