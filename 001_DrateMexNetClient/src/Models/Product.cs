/*
 * Product entity with a name search. Building a product from a Catalog creates a new custom
 * product that takes its name from the catalog's full name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.NHibernate;
using NHibernate;
using NHibernate.Linq;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.ViewModels;

namespace DrateMex.Net.Client.Models
{
	public class Product
	{
		public Product()
		{
		}

		public Product(string name) : this(new Catalog(name))
		{
		}

		/// <summary>
		/// Gets a fresh GuidId, is flagged IsNew and Custom, and copies catalog.FullName, so
		/// catalog must not be null.
		/// </summary>
		public Product(Catalog catalog)
		{
			GuidId = Guid.NewGuid();
			Catalog = catalog;
			IsNew = true;
			Name = catalog.FullName;
			Custom = true;
		}

		[Obsolete("Где возможно используй GuidId")]
		public virtual uint? Id { get; set; }
		public virtual Guid GuidId { get; set; }
		public virtual uint CatalogId { get; set; }
		public virtual Catalog Catalog { get; set; }
		public virtual bool IsNew { get; set; }
		public virtual bool Hidden { get; set; }
		public virtual string Name { get; set; }
		public virtual bool Custom { get; set; }
		public virtual string Properties { get; set; }

		/// <summary>
		/// Кодификатор товара для системы АП-Структура
		/// </summary>
		[SnakeCase]
		public virtual string NomenclatureCode { get; set; }

		/// <summary>
		/// Spaces are replaced with % before the Contains filter. Catalog is fetched with each
		/// product, hidden products are skipped, and at most 1000 are returned in name order.
		/// </summary>
		public static List<Product> Search(IStatelessSession session, string term)
		{
			term = term?.Replace(" ", "%");
			return session.Query<Product>()
				.Fetch(x => x.Catalog)
				.Where(x => !x.Hidden && x.Name.Contains(term))
				.OrderBy(x => x.Name)
				.Take(1000)
				.ToList();
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
