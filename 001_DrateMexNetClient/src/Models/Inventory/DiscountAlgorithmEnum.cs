/*
 * Discount card algorithms with Russian display labels; values are implicit from zero, so
 * inserting a member shifts every later number.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace DrateMex.Net.Client.Models.Inventory
{
	public enum DiscountAlgorithmEnum
	{
		[Description("Дисконтная")]
		Fix,
		[Description("Накопительная")]
		Cumulative,
		[Description("По расписанию (дисконтная)")]
		Schedule,
		/// <summary>
		/// Serializers that honor EnumMember write BONUSES_GOOD here; members without it keep their
		/// own names.
		/// </summary>
		[Description("Автоматический Бонус при покупке N товаров")]
		[EnumMember(Value = "BONUSES_GOOD")]
		BonusesGood,
		[Description("Бонусная")]
		Bonus,
		[Description("Акция \"Товар Дня\"")]
		[EnumMember(Value = "PRODUCT_OF_THE_DAY")]
		ProductOfTheDay,
		[Description("Отпуск по льготе")]
		ReleaseOfConcessional
	}
}
