using System;
using System.Collections.Generic;
using System.Linq;
using DrateMex.Net.Client.Helpers;
using Common.NHibernate;
using NHibernate;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// A kind of discount (table DiscountTypes) with its children: cumulative ranges, schedule
	/// windows, excluded products (Lines) and buy-N-get-M bonuses. A null Address means every
	/// address.
	/// </summary>
	public class DiscountType : BaseSync, IDataErrorInfo2
	{
		private bool _ignoreSupplierPrice;
		private DiscountAlgorithmEnum _discountAlgorithmId;

		public DiscountType()
		{
		}

		public DiscountType(Address address, Rounding rounding)
		{
			IsNew = true;
			Address = address;
			Rounding = rounding;
		}

		public virtual Guid Id { get; set; }
		public virtual string Name { get; set; }
		public virtual bool IsActive { get; set; }
		public virtual Address Address { get; set; }

		public virtual DiscountAlgorithmEnum DiscountAlgorithmId
		{
			get => _discountAlgorithmId;
			set { _discountAlgorithmId = value; OnPropertyChanged(nameof(DiscountAlgorithmId)); }
		}

		public virtual decimal DiscountValue { get; set; }
		[SnakeCase]
		public virtual decimal DiscountValueVitallyImportant { get; set; }
		public virtual bool IgnoreVitallyImportant { get; set; }
		// The card discount applies from this retail sum of the check.
		public virtual decimal LowerThreshold { get; set; }
		// A discounted price stays at least this markup over the supplier cost.
		public virtual decimal MinMarkupPercent { get; set; }

		public virtual bool IgnoreSupplierPrice
		{
			get => _ignoreSupplierPrice;
			set { _ignoreSupplierPrice = value; OnPropertyChanged(nameof(IgnoreSupplierPrice)); }
		}

		public virtual Rounding Rounding { get; set; }
		public virtual decimal BonusAccuralValue { get; set; }
		public virtual decimal BonusPaymentValue { get; set; }
		public virtual uint BonusPercentPayment { get; set; }
		public virtual int BonusValidDays { get; set; }
		public virtual bool BonusSkipDiscount { get; set; }
		public virtual DateTime? AutostartTime { get; set; }
		public virtual DateTime? AutostopTime { get; set; }

		// Sets, so that EditDiscountType can fetch all four in one query, and the card look-ups the excluded products
		// beside a card's list of details (two lists cannot be fetched at once).
		public virtual ISet<DiscountRange> Ranges { get; set; } = new HashSet<DiscountRange>();
		public virtual ISet<DiscountSchedule> Schedules { get; set; } = new HashSet<DiscountSchedule>();
		public virtual ISet<ProductWithoutDiscount> Lines { get; set; } = new HashSet<ProductWithoutDiscount>();
		public virtual ISet<DiscountBonus> Bonuses { get; set; } = new HashSet<DiscountBonus>();

		// The kinds that take a percentage off the line price.
		[Ignore]
		public virtual bool IsPercent => DiscountAlgorithmId == DiscountAlgorithmEnum.Fix
			|| DiscountAlgorithmId == DiscountAlgorithmEnum.Cumulative
			|| DiscountAlgorithmId == DiscountAlgorithmEnum.Schedule
			|| DiscountAlgorithmId == DiscountAlgorithmEnum.ReleaseOfConcessional;

		public virtual string[] FieldsForValidate => new[] {
			nameof(Name), nameof(DiscountValue), nameof(DiscountValueVitallyImportant),
			nameof(BonusAccuralValue), nameof(BonusPaymentValue), nameof(BonusPercentPayment)
		};

		public virtual string Error { get; }

		/// <summary>
		/// Percentages stay below 100 like the range discounts; a bonus discount divides by its
		/// accrual and payment values, so they must be positive.
		/// </summary>
		public virtual string this[string columnName]
		{
			get
			{
				if (columnName == nameof(Name) && string.IsNullOrWhiteSpace(Name))
					return "Поле 'Наименование' должно быть заполнено";
				if (columnName == nameof(DiscountValue) && (DiscountValue < 0 || DiscountValue >= 100))
					return "Некорректное значение скидки";
				if (columnName == nameof(DiscountValueVitallyImportant) && (DiscountValueVitallyImportant < 0 || DiscountValueVitallyImportant >= 100))
					return "Некорректное значение скидки на ЖНВЛП";
				if (DiscountAlgorithmId == DiscountAlgorithmEnum.Bonus) {
					if (columnName == nameof(BonusAccuralValue) && BonusAccuralValue <= 0)
						return "Значение начисления бонусов должно быть больше нуля";
					if (columnName == nameof(BonusPaymentValue) && BonusPaymentValue <= 0)
						return "Значение оплаты бонусами должно быть больше нуля";
					if (columnName == nameof(BonusPercentPayment) && BonusPercentPayment > 100)
						return "Процент оплаты бонусами не может быть больше 100";
				}
				return null;
			}
		}

		public virtual bool IsExcluded(Guid productGuidId) => Lines.Any(x => x.Product?.GuidId == productGuidId);

		/// <summary>
		/// A schedule discount works only inside one of its windows of that weekday ("09:30" is
		/// 9.30, the end excluded); the other kinds always.
		/// </summary>
		public virtual bool IsActiveAt(DateTime time)
		{
			if (DiscountAlgorithmId != DiscountAlgorithmEnum.Schedule)
				return true;
			var now = time.Hour + time.Minute / 100d;
			return Schedules.Any(x => x.DayOfWeek == time.DayOfWeek
				&& DiscountSchedule.ToDouble(x.FromTime) <= now && now < DiscountSchedule.ToDouble(x.ToTime));
		}

		/// <summary>
		/// Checks only the children the algorithm uses (the others are dropped on save).
		/// </summary>
		public virtual List<string> ValidateRanges()
		{
			var errors = new List<string>();
			if (DiscountAlgorithmId == DiscountAlgorithmEnum.Cumulative)
				errors.AddRange(DiscountRange.Validate(Ranges));
			if (DiscountAlgorithmId == DiscountAlgorithmEnum.Schedule)
				errors.AddRange(DiscountSchedule.Validate(Schedules));
			return errors;
		}

		public virtual void RemoveRange(DiscountRange range)
		{
			Ranges.Remove(range);
			ValidateRanges();
		}

		public virtual void RemoveSchedule(DiscountSchedule schedule)
		{
			Schedules.Remove(schedule);
			ValidateRanges();
		}

		public virtual void Save(ISession session)
		{
			IsNew = true;
			session.SaveOrUpdate(this);
		}

		/// <summary>
		/// Active discounts are not deleted; the others are hidden, so the deletion is synced.
		/// </summary>
		public virtual void Delete(ISession session)
		{
			if (IsActive)
				throw new EndUserException("Скидка '" + Name + "' активна. Удалять активные скидки недопустимо.");
			Hide();
			IsNew = true;
			session.Update(this);
		}

		/// <summary>
		/// Marks the line with the discount and sets its price from its retail cost.
		/// </summary>
		public virtual void ApplyDiscount(CheckLine line, DiscountMethod method, decimal value)
		{
			line.DiscountType = this;
			line.DiscountMethod = method;
			line.Discount = value;
			line.Price = PriceWithDiscount(line.RetailCost, line.Stock?.SupplierCost, this, method, value);
		}

		/// <summary>
		/// The price after a fixed price, a percentage or an amount off: cut to kopecks, rounded
		/// down to the type's rounding step, never above the cost nor below zero, and unless the
		/// supplier price is ignored never below supplier cost plus the minimum markup (cost 100,
		/// 30% off, supplier 80, minimum markup 10% gives 88). No cost gives 0.
		/// </summary>
		public static decimal PriceWithDiscount(decimal? cost, decimal? supplierCost, DiscountType type,
			DiscountMethod method, decimal value)
		{
			if (cost == null)
				return 0;
			var price = method == DiscountMethod.Fixed_Price ? value
				: method == DiscountMethod.Discount_Percent ? cost.Value * (100 - value) / 100
				: cost.Value - value;
			price = Check.RoundDown(Math.Truncate(price * 100) / 100, type?.Rounding ?? Rounding.None);
			if (type != null && !type.IgnoreSupplierPrice && supplierCost > 0) {
				var min = Math.Ceiling(supplierCost.Value * (100 + type.MinMarkupPercent)) / 100;
				price = Math.Max(price, min);
			}
			return Math.Max(0, Math.Min(price, cost.Value));
		}
	}

	/// <summary>
	/// A product the discount does not apply to (for bonus-goods discounts, Bonuses are used
	/// instead).
	/// </summary>
	public class ProductWithoutDiscount
	{
		public ProductWithoutDiscount()
		{
		}

		public ProductWithoutDiscount(DiscountType discountType, Product product)
		{
			DiscountType = discountType;
			Product = product;
		}

		public virtual Guid Id { get; set; }
		public virtual DiscountType DiscountType { get; set; }
		public virtual Product Product { get; set; }
	}
}
