/*
 * Represents one line of a shipping document bound to a stock item, holding quantity and price and
 * deriving sums and included tax from them. The constructor copies stock data onto the line and
 * then reserves the requested quantity through Update. Each Update releases whatever quantity the
 * line held before and reserves the new amount on the stock. It returns the stock logs and reserve
 * records produced, and the ISession overload saves them.
 */
using System;
using System.Collections.Generic;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Print;
using Common.Tools;
using NHibernate;

namespace DrateMex.Net.Client.Models.Inventory
{
	public class ShippingLine : BaseLine, ITorg12Line, IHasPriority
	{
		private decimal _quantity;
		private decimal _price;

		protected ShippingLine()
		{
		}

		public ShippingLine(ShippingDoc doc,
			Stock stock,
			decimal price,
			uint quantity,
		out DrateMex.Contract.StockLog[] logs,
			out StockReserve[] reserveInfos)
		{
			if (quantity <= 0)
				throw new EndUserException("Неверное количество");
			Doc = doc;
			Stock = stock;
			Stock.Copy(stock, this);
			// Starting at zero makes the first Update pass 0 to Stock.Release before the real
			// reservation is made.
			Quantity = 0;
			// For an Envd document the line carries no Nds, so NdsAmount becomes null.
			if (doc.Envd)
				Nds = null;

			(logs, reserveInfos) = Update(quantity, price);
		}

		public virtual ShippingDoc Doc { get; protected set; }

		public virtual Stock Stock { get; set; }
		public virtual string DisplayedQuantity => GetDisplayQuantity(Quantity);
		public virtual decimal NormalizedQuantity => GetNormalizedQuantity(Quantity);
		public override BaseDoc Owner => Doc;

		public override Stock GetStock()
		{
			return Stock;
		}

		public override decimal? NdsAmount
		{
			// Extracts the tax already included in Amount; for Amount 110 and Nds 10 this gives
			// 110 - 11000/110 = 10. Assigned values are ignored.
			get => Nds == null
				? null
				: (Amount - Amount * 100 / (100 + Nds)).Round(2);
			set
			{
			}
		}

		public override decimal Quantity
		{
			get => _quantity;
			set
			{
				// Notifies the computed members that depend on Quantity, but only when the value
				// actually changed.
				if (OnPropertyChanged(ref _quantity, value)) {
					OnPropertyChanged(nameof(Amount));
					OnPropertyChanged(nameof(RetailSum));
					OnPropertyChanged(nameof(SupplierSum));
					OnPropertyChanged(nameof(DisplayedQuantity));
					OnPropertyChanged(nameof(NdsAmount));
				}
			}
		}

		public virtual int? Priority { get; set; }
		Guid? IHasPriority.ProductId => ProductGuidId;
		uint? IHasPriority.AddressId => Doc?.Address?.Id;
		public virtual decimal RetailSum => RetailCost.Value * Quantity;
		public virtual decimal? SupplierSum => SupplierCost * Quantity;
		public virtual decimal? SupplierSumWithoutNds => SupplierCostWithoutNds * Quantity;

		public virtual decimal Price
		{
			get => _price;
			set
			{
				if (OnPropertyChanged(ref _price, value)) {
					OnPropertyChanged(nameof(Amount));
					OnPropertyChanged(nameof(NdsAmount));
				}
			}
		}

		public virtual decimal Amount => Quantity * Price;
		public virtual string CertificatesInfo => new List<string> {
			Certificates,
			CertificateIssuedAt?.ToShortDateString(),
			CertificatesEndDate?.ToShortDateString()
		}.Implode(", ");
		decimal? ITorg12Line.Price => Price;
		decimal ITorg12Line.Sum => Amount;

		/// <summary>
		/// A null NdsAmount counts as zero tax, so the sum equals Amount.
		/// </summary>
		decimal ITorg12Line.SumWithoutTax => Amount - (NdsAmount ?? 0);

		public override bool GetIsStrictMarking() => Stock.IsStrictMarking;

		public virtual void Update(ISession db, uint quantity, decimal price)
		{
			var (logs, reserveInfos) = Update(quantity, price);

			foreach (var i in logs)
				db.Save(i);
			foreach (var i in reserveInfos)
				db.Save(i);
		}

		/// <summary>
		/// The quantity is a uint, so the check only rejects zero.
		/// </summary>
		public virtual (DrateMex.Contract.StockLog[], StockReserve[]) Update(uint quantity, decimal price)
		{
			if (quantity <= 0)
				throw new EndUserException("Указано неверное количество позиций");
			var logs = new List<DrateMex.Contract.StockLog>();
			var reserveInfos = new List<StockReserve>();

			// Releases the old Quantity before reserving the new one; Quantity itself changes only
			// after both calls, so Release still sees the previous value.
			var (log, info) = Stock.Release(Doc, Quantity);
			if (log != null)
				logs.Add(log);
			if (info != null)
				reserveInfos.Add(info);

			(log, info) = Stock.Reserve(Doc, quantity);
			if (log != null)
				logs.Add(log);
			if (info != null)
				reserveInfos.Add(info);

			Quantity = quantity;
			Price = price;
			OnPropertyChanged(nameof(Stock));
			// Document totals are refreshed after the new quantity and price are set.
			Doc.UpdateStat();
			return (logs.ToArray(), reserveInfos.ToArray());
		}
	}
}
