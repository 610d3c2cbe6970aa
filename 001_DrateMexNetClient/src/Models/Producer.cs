/*
 * Defines the producer entity and its search. Search builds raw SQL whose shape depends on whether
 * the given product's catalog has assortment entries, then ranks the matched producers with
 * Catalog.SortByScore against the trimmed term.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.NHibernate;
using NHibernate;
using NHibernate.Linq;
using DrateMex.Net.Client.ViewModels;

namespace DrateMex.Net.Client.Models
{
	public class Producer : BaseStatelessObject
	{
		public Producer() { }

		public Producer(uint id, string name)
		{
			Id = id;
			Name = name;
		}

		public Producer(string name)
		{
			Name = name;
		}

		public override uint Id { get; set; }
		public virtual string Name { get; set; }
		public virtual bool Hidden { get; set; }

		public static List<Producer> Search(IStatelessSession session, string term, Product product = null)
		{
			// ordered is true only when a product is given and Assortment has a row for its
			// catalog GuidId. Results are then limited to producers with visible assortment for
			// that catalog. Otherwise up to 1000 producers of any catalog are returned.
			var ordered = product != null && session.Query<Assortment>().Any(r => r.CatalogGuidId == product.Catalog.GuidId);
			var sqlSearchProducers = @"
select {p.*}
	from Producers p";
			if (ordered)
				sqlSearchProducers += @"
		inner join Assortment a on p.Id = a.ProducerId
	where a.Hidden = 0 and p.Name like :term
		and a.CatalogGuidId = :catalog";
			else
				sqlSearchProducers += @"
	where p.Name like :term
	limit 1000";
			term = term?.Trim();
			var query = session.CreateSQLQuery(sqlSearchProducers)
				.AddEntity("p", typeof(Producer))
				.SetParameter("term", "%" + term?.Replace(" ", "%") + "%");
			if (ordered)
				query = query.SetParameter("catalog", product.Catalog.GuidId);
			var result = query.List<Producer>();
			return Catalog.SortByScore(result, x => x.Name, term);
		}

		public override string ToString() => Name;
	}
}
