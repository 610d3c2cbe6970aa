using Common.NHibernate;

namespace DrateMex.Net.Client.Models
{
	/// <summary>
	/// A row of the register of maximum prices of vitally important drugs, rebuilt for one
	/// address by the screen's SQL from MaxProducerCosts and the markup settings.
	/// </summary>
	public class CustomMaxProduserCost
	{
		public virtual uint Id { get; set; }
		public virtual Catalog Catalog { get; set; }
		public virtual MaxProducerCost MaxProducerCost { get; set; }
		public virtual decimal? WholesaleMarkup { get; set; }
		public virtual decimal? MaxWholesaleCost { get; set; }
		public virtual decimal? RetailMarkup { get; set; }
		public virtual decimal? MaxRetailCostWithoutNDS { get; set; }
		public virtual decimal? MaxRetailCost { get; set; }

		[Ignore]
		public virtual bool Selected { get; set; }
		[Ignore]
		public virtual string MNN => Catalog?.Name?.Mnn?.Name;
		[Ignore]
		public virtual string Form => MaxProducerCost?.Form;
		[Ignore]
		public virtual string Producer => MaxProducerCost?.Producer;
		[Ignore]
		public virtual string Quantity => MaxProducerCost?.Quantity;
		[Ignore]
		public virtual decimal? Cost => MaxProducerCost?.Cost;
	}

	/// <summary>
	/// A registered maximum producer price of a drug (state register).
	/// </summary>
	public class MaxProducerCost
	{
		public virtual uint Id { get; set; }
		public virtual Catalog Catalog { get; set; }
		public virtual uint? ProductId { get; set; }
		public virtual string Form { get; set; }
		public virtual string Producer { get; set; }
		public virtual string Quantity { get; set; }
		public virtual decimal Cost { get; set; }
		public virtual string RegNr { get; set; }
		public virtual System.DateTime? RegDate { get; set; }
		public virtual long? EAN13 { get; set; }
		public virtual string ATX { get; set; }
	}
}
