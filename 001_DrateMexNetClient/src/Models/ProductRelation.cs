/*
 * Entity that links a source catalog to a target catalog with an integer weight.
 */
using System;

namespace DrateMex.Net.Client.Models
{
	public class ProductRelation
	{
		public ProductRelation()
		{
		}

		/// <summary>
		/// Stores both products' catalog GuidIds, not product ids, so each product needs a Catalog.
		/// weight defaults to 0.
		/// </summary>
		public ProductRelation(Product sourceProduct, Product targetProduct, int weight = 0)
		{
			SourceCatalogId = sourceProduct.Catalog.GuidId;
			TargetCatalogId = targetProduct.Catalog.GuidId;
			Weight = weight;
		}

		public virtual uint Id { get; set; }
		public virtual Guid SourceCatalogId { get; set; }
		public virtual Guid TargetCatalogId { get; set; }
		public virtual int Weight { get; set; }
	}
}
