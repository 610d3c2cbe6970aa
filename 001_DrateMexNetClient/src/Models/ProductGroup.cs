using System;

namespace DrateMex.Net.Client.Models
{
	/// <summary>
	/// A named group of goods (product_groups), shown by the report of goods without movement.
	/// </summary>
	public class ProductGroup
	{
		public virtual Guid Id { get; set; }
		public virtual string Name { get; set; }
	}

	/// <summary>
	/// A member of a group (product_group_items): one product, or every product of a catalog form when the product
	/// is empty; of one producer or of any when the producer is empty.
	/// </summary>
	public class ProductGroupItem
	{
		public virtual Guid Id { get; set; }
		public virtual ProductGroup Group { get; set; }
		public virtual Guid? ProductId { get; set; }
		public virtual Guid? CatalogId { get; set; }
		public virtual uint? ProducerId { get; set; }
	}
}
