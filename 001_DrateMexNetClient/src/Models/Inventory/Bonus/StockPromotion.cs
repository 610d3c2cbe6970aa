using System;
using Common.NHibernate;

namespace DrateMex.Net.Client.Models.Inventory.Bonus
{
	/// <summary>
	/// A marketing promotion a stock takes part in, for a period.
	/// </summary>
	public class StockPromotion
	{
		public virtual Guid Id { get; set; }
		public virtual Guid? StockId { get; set; }
		public virtual ulong PromotionId { get; set; }
		public virtual string PromotionName { get; set; }
		public virtual DateTime PromotionBegin { get; set; }
		public virtual DateTime PromotionEnd { get; set; }
	}

	/// <summary>
	/// A marketing promotion (table MPromotions) and the marketing types it carries.
	/// </summary>
	public class MPromotion
	{
		public virtual uint Id { get; set; }
		[SnakeCase]
		public virtual PromotionType PromotionType { get; set; }
		public virtual bool HasMarketingTypeMatrix { get; set; }
		public virtual bool HasMarketingTypesUSTM { get; set; }
		public virtual bool HasMarketingTypesAnother { get; set; }
	}
}
