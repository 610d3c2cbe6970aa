using System;

namespace DrateMex.Net.Client.Models
{
	/// <summary>
	/// A producer registered for a catalog item; producer search is narrowed to them.
	/// </summary>
	public class Assortment
	{
		public virtual uint Id { get; set; }
		public virtual Guid CatalogGuidId { get; set; }
		public virtual Producer Producer { get; set; }
		public virtual bool Hidden { get; set; }
	}

	/// <summary>
	/// A known barcode of a product and producer.
	/// </summary>
	public class BarcodeProducts
	{
		public virtual uint Id { get; set; }
		public virtual Product Product { get; set; }
		public virtual Producer Producer { get; set; }
		public virtual long EAN13 { get; set; }
		public virtual string Barcode { get; set; }
	}
}
