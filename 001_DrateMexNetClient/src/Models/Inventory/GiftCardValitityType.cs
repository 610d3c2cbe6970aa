/*
 * How a gift card's validity is set: days after sale, until a date, or unlimited.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models.Inventory
{
	public enum GiftCardValitityType
	{
		[Description("Дней после продажи")]
		DaysAfterSale = 0,
		[Description("До даты")]
		ToDate = 1,
		[Description("Без ограничения по сроку действия")]
		Unlimited = 2
	}
}
