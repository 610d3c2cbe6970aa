/*
 * Bonus rule of a discount type: a set of Quantity units earns BonusQuantity units of a bonus
 * product. The rule also carries either a fixed price or a percent discount.
 */
namespace DrateMex.Net.Client.Models.Inventory
{
	using System;
	using Helpers;
	using Common.NHibernate;


	public partial class DiscountBonus : BaseNotify
	{
		public virtual uint BonusQuantity { get; set; } = 1;

		public DiscountBonus()
		{
		}

		public DiscountBonus(DiscountType discountType) : this()
		{
			this.DiscountType = discountType;
		}

		public virtual Guid Id { get; set; }
		public virtual DiscountType DiscountType { get; set; }
		public virtual Product Product { get; set; }
		public virtual Producer Producer { get; set; }
		public virtual uint Quantity { get; set; }

		[Ignore]
		public virtual string ProductName => this.Product?.Name + (string.IsNullOrEmpty(this.Producer?.Name) ? "" : " (" + this.Producer.Name + ")");

		public virtual Product BonusProduct { get; set; }
		public virtual Producer BonusProducer { get; set; }

		[Ignore]
		public virtual string BonusProductName => BonusProduct?.Name + (string.IsNullOrEmpty(BonusProducer?.Name) ? "" : " (" + BonusProducer.Name + ")");

		public virtual bool IsFixCost => this.FixCost != null;
		public virtual bool IsPercentDiscount => this.DiscountPercent != null;

		public virtual uint? DiscountPercent { get; set; }
		public virtual decimal? FixCost { get; set; }

		/// <summary>
		/// A set FixCost wins. Otherwise the percent method is reported even when DiscountPercent
		/// is also null, and Discount is then 0.
		/// </summary>
		public virtual DiscountMethod DiscountMethod => IsFixCost
			? DiscountMethod.Fixed_Price
			: DiscountMethod.Discount_Percent;

		//Для комиссионной разницы, скидка - безразмерная, характеризует текущую ценовую политику
		public virtual decimal Discount => IsFixCost
			? this.FixCost ?? 0.0m
			: this.DiscountPercent ?? 0.0m;

		public virtual decimal CalculateQuantity(decimal quantity)
		{
			if (this.Quantity == 0) return 0;
			// The quantity is truncated to a whole number and divided with integer division, so
			// only full sets count: 7.5 with Quantity 3 and BonusQuantity 1 gives 7 / 3 = 2.
			return (uint)quantity / this.Quantity * this.BonusQuantity;
		}
	}
}
