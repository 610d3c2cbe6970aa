/*
 * How a discount is applied: fixed price, percent off, or a ruble amount off.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models.Inventory
{
	public enum DiscountMethod
	{
		[Description("Фиксированная цена")]
		Fixed_Price,
		[Description("Скидка, %")]
		Discount_Percent,
		[Description("Скидка, руб")]
		Discount_Amount
	}
}
