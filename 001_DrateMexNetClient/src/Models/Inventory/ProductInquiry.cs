using System;
using Common.NHibernate;
using Common.Tools;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// A customer's request for a product the pharmacy lacks, free text or a catalog product.
	/// Deleted requests are hidden and synced again.
	/// </summary>
	public class ProductInquiry
	{
		public ProductInquiry()
		{
		}

		public ProductInquiry(App app, Login login, Address address, string name, string comment, Guid? productGuidId)
		{
			Date = SystemTime2.Now();
			Clerk = login.Name;
			Address = address;
			Name = name;
			Comment = comment;
			ProductGuidId = productGuidId;
			IsNew = true;
		}

		public virtual Guid Id { get; set; }
		public virtual DateTime Date { get; set; }
		public virtual Address Address { get; set; }
		public virtual string Name { get; set; }
		public virtual string Comment { get; set; }
		public virtual Guid? ProductGuidId { get; set; }
		public virtual string Clerk { get; set; }
		public virtual bool IsNew { get; set; }
		public virtual bool Hidden { get; set; }
		// Filled by the grouped report with the number of requests.
		[Ignore]
		public virtual int Quantity { get; set; }
		[Ignore]
		public virtual Catalog Catalog { get; set; }
	}
}
