/*
 * Plain holder for a product-of-the-day discount: stock, product, producer, discount value and
 * method, rounding and discount type.
 */
namespace DrateMex.Net.Client.Models.Inventory
{
	using System;
	using Helpers;
	using Common.NHibernate;

	[Ignore]
	public class DiscountProductOfTheDay
	{
		/// <summary>
		/// The only constructor; values are stored as passed, with no null or range checks.
		/// </summary>
		public DiscountProductOfTheDay(Guid id, decimal discountValue, string description, Stock stock, Product product, Producer producer,
			Rounding rounding, DiscountType discountType, DiscountMethod discountMethod)
		{
			Id = id;
			DiscountValue = discountValue;
			Description = description;
			Stock = stock;
			Product = product;
			Producer = producer;
			Rounding = rounding;
			DiscountType = discountType;
			DiscountMethod = discountMethod;
		}

		public Guid Id { get; set; }
		public virtual decimal DiscountValue { get; set; }
		public virtual string Description { get; set; }
		public virtual Stock Stock { get; set; }
		public virtual Product Product { get; set; }
		public virtual Producer Producer { get; set; }
		public virtual Rounding Rounding { get; set; }
		public virtual DiscountType DiscountType { get; set; }
		public virtual DiscountMethod DiscountMethod { get; set; }
	}
}
