/*
 * Models one special-markup rule for an address. The rule targets a product (optionally a
 * producer), an Mnn, a category or a catalog list, and it belongs to a markup group. Its markups
 * are kept as a list of MarkupConfig entries. The Markup property treats the first entry as the
 * rule's single markup. Save inserts or updates the rule through an NHibernate session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using NHibernate;
using Common.NHibernate;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Models
{
	public class MarkupAssortment : BaseSync2
	{
		public MarkupAssortment()
		{
			IsNew = true;
		}

		/// <summary>
		/// Copies only the target fields (Product, Mnn, Category, CatalogList) onto a new address
		/// and group. Producer and Markups are not copied, so the copy starts with no markups.
		/// </summary>
		public MarkupAssortment(MarkupAssortment source, Address address, MarkupGroup group)
			: this()
		{
			Address = address;
			MarkupGroup = group;
			Product = source.Product;
			Mnn = source.Mnn;
			Category = source.Category;
			CatalogList = source.CatalogList;
		}

		public MarkupAssortment(Address address,
			MarkupGroup markupGroup,
			Product product,
			Producer producer = null)
			: this()
		{
			// Throws when the product's catalog is vitally important and has none of the four
			// extra flags. The SQL loaders in SpecialMarkups filter catalogs with the same
			// condition.
			if (product.Catalog.VitallyImportant
				&& !product.Catalog.Narcotic
				&& !product.Catalog.Toxic
				&& !product.Catalog.Combined
				&& !product.Catalog.Other) {
				throw new Exception("Специальные наценки не действуют на товары ЖНВЛП без признака ПКУ");
			}

			Address = address;
			MarkupGroup = markupGroup;
			Product = product;
			Producer = producer;
		}

		public virtual Guid Id { get; set; }
		/// <summary>
		/// Before the rule is persisted, Id is empty and this returns a random per-instance Guid.
		/// After that it returns Id, so it can identify unsaved rules.
		/// </summary>
		[Ignore]
		public virtual Guid TmpId => Id == Guid.Empty ? _tmpId : Id;
		public virtual Address Address { get; set; }
		public virtual MarkupGroup MarkupGroup { get; set; }
		[IgnoreDataMember]
		public virtual IList<MarkupConfig> Markups { get; set; } = new List<MarkupConfig>();
		public virtual Product Product { get; set; }
		public virtual Producer Producer { get; set; }
		public virtual Mnn Mnn { get; set; }
		public virtual Category Category { get; set; }
		public virtual CatalogList CatalogList { get; set; }

		[Ignore]
		public virtual decimal Markup
		{
			set
			{
				// Zero is ignored, so assigning 0 never removes or clears a markup. The first
				// assignment creates a Special config covering 0 to 1000000. Later assignments
				// only overwrite the first config's Markup and leave MaxMarkup unchanged.
				if (value != 0) {
					if (Markups.Any())
						Markups.First().Markup = value;
					else
						AddMarkup(new MarkupConfig {
							Begin = 0,
							End = 1000000,
							Type = MarkupType.Special,
							Address = Address,
							MarkupAssortment = this,
							Markup = value,
							MaxMarkup = value,
						});
				}
			}

			get => Markups == null || !Markups.Any()
				? default(decimal)
				: Markups.First().Markup;
		}

		private Guid _tmpId = Guid.NewGuid();

		public virtual void AddMarkup(MarkupConfig markup)
		{
			// Adding the same config twice does nothing. Otherwise the config is linked back to
			// this rule, and the rule is flagged as new again.
			if (Markups.Contains(markup))
				return;
			markup.MarkupAssortment = this;
			Markups.Add(markup);
			IsNew = true;
		}

		public virtual void Save(ISession session)
		{
			// An empty Id means the row was never stored, so it is inserted. Any other Id is
			// updated.
			if (Id == Guid.Empty)
				session.Save(this);
			else
				session.Update(this);
		}
	}
}
