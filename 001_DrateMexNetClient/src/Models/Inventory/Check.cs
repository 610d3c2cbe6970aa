using System;
using System.Collections.Generic;
using System.Linq;
using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;
using Common.NHibernate;
using Common.Tools;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// A sales or return receipt (table Checks). An open check with a number is a delayed check.
	/// UpdateStat keeps the stored totals (read by the reports' SQL) in step with the lines.
	/// </summary>
	public class Check : BaseDoc
	{
		public Check()
		{
			// CheckStatus.Closed is zero, so a new check is opened explicitly.
			Status = CheckStatus.Open;
			// The day the sale counts for in the reports, as the other documents get it on creation.
			AccountingDate = SystemTime2.Today();
		}

		/// <summary>
		/// A blank sale check carrying the price limits the stock search applies.
		/// </summary>
		public Check(decimal up, decimal maxMarkup, decimal maxCost)
			: this()
		{
			Up = up;
			MaxMarkup = maxMarkup;
			MaxCost = maxCost;
		}

		[Ignore]
		public virtual decimal Up { get; set; }
		[Ignore]
		public virtual decimal MaxMarkup { get; set; }
		[Ignore]
		public virtual decimal MaxCost { get; set; }

		// Observable, so the till's grid shows a line as it is added.
		public virtual IList<CheckLine> Lines { get; set; } = new System.Collections.ObjectModel.ObservableCollection<CheckLine>();
		public override Address Address { get; set; }
		public virtual CheckStatus Status { get; set; }
		public virtual CheckType CheckType { get; set; }
		public virtual string Clerk { get; set; }
		public virtual DateTime? ChangeOpening { get; set; }
		public virtual string Description { get; set; }
		public virtual Doctor Doctor { get; set; }
		// The sale a return was made from.
		public virtual Check OwnerCheck { get; set; }
		// The reservation order the check sells.
		public virtual Guid? ReservationId { get; set; }
		public virtual decimal RevenueShare { get; set; }

		public virtual decimal Sum { get; set; }
		public virtual decimal RetailSum { get; set; }
		public virtual decimal DiscountSum { get; set; }
		public virtual decimal SupplySum { get; set; }
		public virtual decimal StockSum { get; set; }
		public virtual decimal FreeSaleSum { get; set; }
		public virtual decimal GiftCardSum { get; set; }
		// The part of Sum cut off by the check rounding (printed as a discount on the receipt).
		public virtual decimal SumRounding { get; set; }
		// Cash handed over by the customer.
		public virtual decimal Payment { get; set; }
		public virtual decimal PaymentByCard { get; set; }
		public virtual decimal PaymentByCash { get; set; }
		public virtual decimal MarkupBonusSum { get; set; }
		public virtual decimal JunkBonusSum { get; set; }
		public virtual decimal EmployeeBonusSum { get; set; }
		[SnakeCase]
		public virtual bool IsInternetOrder { get; set; }
		[SnakeCase]
		public virtual decimal InternetOrderSum { get; set; }
		[SnakeCase]
		public virtual int LinesCount { get; set; }
		[SnakeCase]
		public virtual int ProductsCount { get; set; }
		[SnakeCase]
		public virtual decimal PrioritySum { get; set; }
		[SnakeCase]
		public virtual decimal PromotionSum { get; set; }
		[SnakeCase]
		public virtual uint DiscountBonusSales { get; set; }

		public virtual DiscountType DiscountType { get; set; }
		public virtual DiscountCard DiscountCard { get; set; }
		public virtual string NumberCard { get; set; }
		// The card's discount, %, and the one for vitally important drugs.
		public virtual decimal Discont { get; set; }
		[SnakeCase]
		public virtual decimal DiscountVitally { get; set; }
		[SnakeCase]
		public virtual BonusCard BonusCard { get; set; }
		[SnakeCase]
		public virtual decimal BonusAmountInCurrency { get; set; }
		[SnakeCase]
		public virtual decimal BonusAmountInPoints { get; set; }

		public virtual KKMStatus KKMStatus { get; set; }
		public virtual string KKMCheckNumber { get; set; }
		public virtual string KKMDocNumber { get; set; }
		public virtual string KKMFdNumber { get; set; }
		public virtual string KKMFiscalSign { get; set; }
		public virtual string KKMFnNumber { get; set; }
		public virtual string KKMSerialNumber { get; set; }
		public virtual string KKMModel { get; set; }
		public virtual string KKMROMVersion { get; set; }
		public virtual decimal KKMSum { get; set; }
		public virtual DateTime? KKMDate { get; set; }
		public virtual bool IsDeferred { get; set; }
		public virtual bool NotPrintPaperCheck { get; set; }
		public virtual string EmailOrPhone { get; set; }
		public virtual KKMTaxation Taxation { get; set; }

		// The check rounding of the settings, applied by UpdateStat.
		[Ignore]
		public virtual Rounding Rounding { get; set; }

		// The prescription of a concessional release (the Recipe dialog), saved with the check.
		[Ignore]
		public virtual Recipe Recipe { get; set; }

		// Already returned against this sale (filled by the return check selection).
		[Ignore]
		public virtual decimal ReturnSum { get; set; }

		[Ignore]
		public virtual bool HasReservation => ReservationId != null;

		[Ignore]
		public virtual bool Readonly => Status == CheckStatus.Closed;

		public override string DisplayName => CheckType == CheckType.CheckReturn ? "Чек возврата" : "Чек";

		public override bool IsNotPosted => Status == CheckStatus.Open;

		public override InventoryDocType GetDocType() => InventoryDocType.Check;

		public override IList<BaseLine> GetLines() => Lines.Cast<BaseLine>().ToList();

		/// <summary>
		/// Closed checks only: delayed (open) checks are not sales yet.
		/// </summary>
		public static IQueryable<Check> Query(IStatelessSession session)
		{
			return session.Query<Check>().Where(x => x.Status == CheckStatus.Closed);
		}

		public virtual void EnsureEditable()
		{
			if (Readonly)
				throw new EndUserException("Редактирование чека запрещено.");
		}

		/// <summary>
		/// Attaches a discount card of a percentage kind (fixed, cumulative, by schedule,
		/// concessional) and discounts the lines; false when the card gives no such discount.
		/// </summary>
		public virtual bool ApplyDiscountCard(DiscountCard card)
		{
			EnsureEditable();
			if (CheckType == CheckType.CheckReturn)
				throw new EndUserException("Для чека возврата нельзя применить дисконтную карту!");
			if (!card.IsValid)
				throw new EndUserException("Срок действия дисконтной карты истек");
			var type = card.DiscountType;
			if (type == null || !type.IsActive || !type.IsPercent)
				return false;
			if (type.Address != null && Address != null && type.Address.Id != Address.Id)
				throw new EndUserException("Дисконтная карта не действует по данному адресу");
			DiscountCard = card;
			DiscountType = type;
			NumberCard = card.Barcode;
			Discont = card.RealDiscount;
			// A cumulative card gives vitally important drugs its personal rate unless they are
			// excluded; the other kinds have a rate of their own.
			DiscountVitally = type.IgnoreVitallyImportant ? 0
				: type.DiscountAlgorithmId == DiscountAlgorithmEnum.Cumulative ? Discont : type.DiscountValueVitallyImportant;
			UpdateStat(true);
			return true;
		}

		/// <summary>
		/// Discounts the lines by the attached card: none below the type's lower threshold of the
		/// retail sum or outside its schedule; bonus, gift card, product-of-the-day lines, lines
		/// paid with bonus points and the type's excluded products keep their price.
		/// </summary>
		protected virtual void ApplyCardDiscount()
		{
			var type = DiscountType;
			if (DiscountCard == null || type == null || !type.IsPercent)
				return;
			var lines = Lines.Where(x => !x.IsBonus && x.GiftCard == null && !x.IsProductDayPromotion
				&& x.BonusAmountInCurrency == 0).ToArray();
			var active = lines.Sum(x => x.RetailSum) >= type.LowerThreshold && type.IsActiveAt(SystemTime2.Now());
			foreach (var line in lines) {
				var rate = line.VitallyImportant ? DiscountVitally : Discont;
				if (!active || rate <= 0 || type.IsExcluded(line.ProductGuidId)) {
					if (line.DiscountType == type) {
						line.Price = line.RetailCost;
						line.DiscountType = null;
						line.DiscountMethod = null;
						line.Discount = null;
					}
					continue;
				}
				type.ApplyDiscount(line, DiscountMethod.Discount_Percent, rate);
			}
		}

		/// <summary>
		/// Recomputes the stored totals from the lines; with applyDiscount the card discount is
		/// applied again first (a quantity change can cross the lower threshold). The sum to pay
		/// is rounded down to the step of Rounding, the cut being SumRounding.
		/// </summary>
		public virtual void UpdateStat(bool applyDiscount)
		{
			if (applyDiscount)
				ApplyCardDiscount();
			Lines.Each(x => x.CalculateDiscountBonusSales());
			RetailSum = Lines.Sum(x => x.RetailSum);
			Sum = Lines.Sum(x => x.Sum);
			DiscountSum = RetailSum - Sum;
			StockSum = Lines.Sum(x => x.StockSum);
			FreeSaleSum = Lines.Sum(x => x.FreeSaleSum);
			GiftCardSum = Lines.Sum(x => x.GiftCardSum);
			SupplySum = Lines.Sum(x => (x.Stock?.SupplierCost ?? 0) * x.Quantity);
			var internet = Lines.Where(x => x.Stock?.InternetOrderId != null).ToArray();
			IsInternetOrder = internet.Length > 0;
			InternetOrderSum = internet.Sum(x => x.RetailSum);
			PromotionSum = Lines.Where(x => x.PromotionId != null).Sum(x => x.RetailSum);
			PrioritySum = Lines.Where(x => x.Priority != null).Sum(x => x.Sum);
			LinesCount = Lines.Count;
			ProductsCount = Lines.Select(x => new { x.ProductGuidId, x.CatalogGuidId, x.ProducerId }).Distinct().Count();
			DiscountBonusSales = (uint)Lines.Sum(x => x.DiscountBonusSales);
			MarkupBonusSum = Lines.Sum(x => x.MarkupBonus);
			JunkBonusSum = Lines.Sum(x => x.JunkBonus);
			EmployeeBonusSum = Lines.Sum(x => x.EmployeeBonus);
			BonusAmountInCurrency = Lines.Sum(x => x.BonusAmountInCurrency);
			BonusAmountInPoints = Lines.Sum(x => x.BonusAmountInPoints);
			SumRounding = Sum - RoundDown(Sum, Rounding);
			PaymentByCash = Math.Max(0, Sum - SumRounding - PaymentByCard - GiftCardSum);
			OnPropertyChanged(nameof(Sum));
			OnPropertyChanged(nameof(DiscountSum));
			OnPropertyChanged(nameof(GiftCardSum));
		}

		/// <summary>
		/// Totals only: line prices set by other means (bonus points) are kept.
		/// </summary>
		public virtual void SafeUpdateStat()
		{
			UpdateStat(false);
		}

		/// <summary>
		/// 123.47 gives 123.40 at To0_10, 123.00 at To0_50 and To1_00.
		/// </summary>
		public static decimal RoundDown(decimal value, Rounding rounding)
		{
			var step = rounding == Rounding.To0_10 ? 0.10m : rounding == Rounding.To0_50 ? 0.50m : rounding == Rounding.To1_00 ? 1m : 0.01m;
			return Math.Floor(value / step) * step;
		}

		/// <summary>
		/// Deletes a delayed check: the stock its lines held in reserve is released (a line
		/// selling from an opened pack reserved nothing), then its codes, lines and itself go.
		/// </summary>
		public virtual void DeleteDelayed(Config.Config config, ISession session)
		{
			if (Status != CheckStatus.Open)
				throw new EndUserException($"Чек {NumberDoc} закрыт, удалить можно только отложенный чек");
			foreach (var line in Lines.ToArray()) {
				if (line.Stock != null && line.StockForUnpacking == null) {
					var (log, reserve) = line.Stock.Release(this, line.Quantity);
					session.SaveNotNull(log);
					session.SaveNotNull(reserve);
					session.Update(line.Stock);
				}
				session.DeleteEach(line.Sgtins);
				session.Delete(line);
			}
			session.Delete(this);
		}
	}
}
