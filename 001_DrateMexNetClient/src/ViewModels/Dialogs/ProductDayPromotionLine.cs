/*
 * One line of a product-of-the-day promotion. It holds the product, its producer, retail cost and
 * quantity, plus a discounted cost and a discount figure that the constructor works out once from
 * the discount type, method and value. The properties are plain settable values, so changing Cost
 * or DiscountType later does not recompute CostDiscount or DiscountValue.
 */
using System.Collections.Generic;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
    public class ProductDayPromotionLine
    {
        public ProductDayPromotionLine(
            Product product, Producer producer, DiscountType discountType,
            DiscountMethod discountMethod, decimal discountValue,
            string description, decimal? retailCost, decimal? quantity, List<DiscountProductOfTheDay> lines)
        {
            Description = description;
            Product = product;
            Cost = retailCost;
            Quantity = quantity;
            Producer = producer;
            // Rounding is copied from discountType when the line is built, and does not follow
            // later changes to DiscountType.
            Rounding = discountType.Rounding;
            DiscountType = discountType;
            DiscountMethod = discountMethod;
            CostDiscount = DiscountType.PriceWithDiscount(Cost,
                null,
                discountType,
                discountMethod,
                discountValue);
            // When the method is the enum default, the discount is stored as cost minus discounted
            // cost; for example, Cost 100 and CostDiscount 85 give 15. This branch reads
            // Cost.Value, so a null retailCost throws InvalidOperationException here.
            DiscountValue = discountMethod != default(DiscountMethod)
                ? discountValue : Cost.Value - CostDiscount;

            Lines = lines;
        }

        public virtual string Description { get; set; }
        public virtual Product Product { get; set; }
        public virtual Producer Producer { get; set; }
        public virtual decimal? Cost { get; set; }
        public virtual decimal? Quantity { get; set; }

        public virtual Rounding Rounding { get; set; }
        public virtual DiscountType DiscountType { get; set; }
        public virtual DiscountMethod DiscountMethod { get; set; }
        public virtual decimal DiscountValue { get; set; }
        public virtual decimal CostDiscount { get; set; }
        /// <summary>
        /// Keeps the caller's list reference, so changes to that list show up here.
        /// </summary>
        public List<DiscountProductOfTheDay> Lines;
    }
}
