using System.ComponentModel;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// Stored as MPromotions.promotion_type. Only 2 and 11 are known from the code: the
	/// "defect-free availability" assortment the order batch keeps in stock. Values without a
	/// description are not listed as marketing types.
	/// </summary>
	public enum PromotionType
	{
		None = 0,
		[Description("Бездефектурное наличие")]
		Matrix = 2,
		[Description("Бездефектурное наличие (сеть)")]
		NetworkMatrix = 11
	}
}
