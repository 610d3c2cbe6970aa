/*
 * Resolves which special-markup rule applies to a product at an address. Load builds a flat list
 * of product-to-rule rows with three SQL queries and a category lookup from NHibernate. Find
 * checks the explicit rows first and falls back to a category rule. An instance from the
 * parameterless constructor has nothing loaded, so Find always returns null on it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using System.Data.SQLite;
using Dapper;
using NHibernate;
using NHibernate.Criterion;

namespace DrateMex.Net.Client.Models
{
	public class SpecialMarkups
	{
		public SpecialMarkups()
		{
		}

		/// <summary>
		/// Every item must have a non-null Address and Category. When several rules share an
		/// address and category, only the first one in the array is kept.
		/// </summary>
		public SpecialMarkups(MarkupAssortment[] items)
		{
			categoryLookup = items.GroupBy(x => (x.Address.Id, x.Category.Id))
				.ToDictionary(x => x.Key, x => x.First());
		}

		public static SpecialMarkups Load(IStatelessSession session)
		{
			var conn = session.Connection;
			var products = new List<SpecialMarkupProduct>();
			// Both branches run the same three queries: direct product rules, Mnn rules expanded
			// through catalog names, and catalog-list rules expanded through list items. The
			// SQLite branch writes its joins as cross join with ON, which SQLite evaluates like an
			// inner join but without reordering the tables. Rows are appended in the order
			// product, Mnn, list.
			if (conn is SQLiteConnection) {
				//prices
				products.AddRange(conn.Query<SpecialMarkupProduct>(@"
select p.Id as ProductId, p.GuidId as ProductGuidId, ma.AddressId, ma.MarkupGroupId
	, ma.ProducerId, ma.id as MarkupAssortmentId
	from MarkupAssortment ma
		cross join Products p on ma.ProductId = p.GuidId
	where ma.ProductId is not null
	and ma.hidden = 0
	and p.hidden = 0").ToList());

				//mnn
				products.AddRange(conn.Query<SpecialMarkupProduct>(@"
select p.Id as ProductId, p.GuidId as ProductGuidId, ma.AddressId, ma.MarkupGroupId
	, ma.ProducerId, ma.id as MarkupAssortmentId
	from MarkupAssortment ma
		cross join CatalogNames cn on ma.MnnId = cn.MnnId
		cross join Catalogs c on cn.Id = c.NameId
		cross join Products p on c.GuidId = p.CatalogGuidId
	where ma.MnnId is not null and ma.hidden = 0
	and p.hidden = 0 and c.hidden = 0 and (c.VitallyImportant = 0 or c.Narcotic=1 or c.Toxic = 1 or c.Combined = 1 or c.Other =1)").ToList());

				//cat list
				products.AddRange(conn.Query<SpecialMarkupProduct>(@"
select p.Id as ProductId, p.GuidId as ProductGuidId, ma.AddressId, ma.MarkupGroupId
	, ma.ProducerId, ma.id as MarkupAssortmentId
	from MarkupAssortment ma
		cross join CatalogListItems i on ma.CatalogListId = i.CatalogListId
		cross join Catalogs c on c.GuidId = i.CatalogId
		cross join Products p on i.CatalogId = p.CatalogGuidId
	where ma.CatalogListId is not null and ma.hidden = 0
	and p.hidden = 0 and c.hidden = 0 and (c.VitallyImportant = 0 or c.Narcotic=1 or c.Toxic = 1 or c.Combined = 1 or c.Other =1)").ToList());
			}
			else {
				//prices
				products.AddRange(conn.Query<SpecialMarkupProduct>(@"
select p.Id as ProductId, p.GuidId as ProductGuidId, ma.AddressId, ma.MarkupGroupId
	, ma.ProducerId, ma.id as MarkupAssortmentId
	from MarkupAssortment ma
		inner join Products p on ma.ProductId = p.GuidId
	where ma.ProductId is not null and ma.hidden = 0
	and p.hidden = 0").ToList());

				// mnn
				products.AddRange(conn.Query<SpecialMarkupProduct>(@"
select p.Id as ProductId, p.GuidId as ProductGuidId, ma.AddressId, ma.MarkupGroupId
	, ma.ProducerId, ma.id as MarkupAssortmentId
	from MarkupAssortment ma
		inner join CatalogNames cn on ma.MnnId = cn.MnnId
		inner join Catalogs c on cn.Id = c.NameId
		inner join Products p on c.GuidId = p.CatalogGuidId
	where ma.MnnId is not null and ma.hidden = 0
	and p.hidden = 0 and c.hidden = 0 and (c.VitallyImportant = 0 or c.Narcotic=1 or c.Toxic = 1 or c.Combined = 1 or c.Other =1)").ToList());

				// cat list
				products.AddRange(conn.Query<SpecialMarkupProduct>(@"
select p.Id as ProductId, p.GuidId as ProductGuidId, ma.AddressId, ma.MarkupGroupId
	, ma.ProducerId, ma.id as MarkupAssortmentId
	from MarkupAssortment ma
		inner join CatalogListItems i on ma.CatalogListId = i.CatalogListId
		inner join Catalogs c on c.GuidId = i.CatalogId
		inner join Products p on i.CatalogId = p.CatalogGuidId
	where ma.CatalogListId is not null and ma.hidden = 0
	and p.hidden = 0 and c.hidden = 0 and (c.VitallyImportant = 0 or c.Narcotic=1 or c.Toxic = 1 or c.Combined = 1 or c.Other =1)").ToList());
			}

			// Category rules are not expanded to products in SQL. Instead they are loaded as
			// entities, skipping hidden rules and rules without a category, and go into the
			// lookup.
			var data = new SpecialMarkups(session.Query<MarkupAssortment>().Where(x => !x.Hidden && x.Category != null).ToArray());
			data.Products = products;
			return data;
		}

		public SpecialMarkupProduct Find(Address address,
			uint productId,
			Catalog catalog,
			uint? producerId)
		{
			return Find(address, productId, null, catalog, producerId);
		}

		public SpecialMarkupProduct Find(Address address,
			System.Guid productGuid,
			Catalog catalog,
			uint? producerId)
		{
			return Find(address, null, productGuid, catalog, producerId);
		}

		public SpecialMarkupProduct Find(Address address,
			uint? productId,
			System.Guid? productGuid,
			Catalog catalog,
			uint? producerId)
		{
			// A row matches on either id, so a caller passes only one of them. A row with a null
			// ProducerId matches any producer, including null. Because rows are in load order, a
			// direct product rule beats an Mnn rule, which beats a list rule.
			var result = Products.FirstOrDefault(r => (r.ProductId == productId || r.ProductGuidId == productGuid)
				&& r.AddressId == address.Id
				&& (r.ProducerId == null || r.ProducerId == producerId ));

			if (result != null)
				return result;

			// The category fallback applies only to catalogs that pass the same vitally-important
			// filter as the SQL. For example, a catalog with VitallyImportant true and all four
			// flags false gets no category markup. The returned row is built fresh, with 0 or
			// Guid.Empty for whichever product id was not supplied.
			if (catalog?.Category != null) {
				if ((catalog?.VitallyImportant == false
					|| catalog?.Narcotic == true
					|| catalog?.Toxic == true
					|| catalog?.Combined == true
					|| catalog?.Other == true) && categoryLookup.TryGetValue((address.Id, catalog.Category.Id), out var c))
					return new SpecialMarkupProduct {
						AddressId = address.Id,
						ProductId = productId ?? 0,
						ProductGuidId = productGuid ?? System.Guid.Empty,
						ProducerId = producerId,
						MarkupAssortmentId = c.Id,
						MarkupGroupId = c.MarkupGroup.Id,
					};
			}

			// Reached when no row matched and the catalog is null, has no category, fails the
			// filter, or has no rule for this address and category.
			return null;
		}

		/// <summary>
		/// Keyed by address id and category id.
		/// </summary>
		private Dictionary<(uint addressId, uint catId), MarkupAssortment> categoryLookup = new Dictionary<(uint addressId, uint catId), MarkupAssortment>();
		public List<SpecialMarkupProduct> Products = new List<SpecialMarkupProduct>();
	}
}
