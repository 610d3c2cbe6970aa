/*
 * Fixed price record that ties a product, its catalog id, an optional producer and an optional
 * address to a cost; a null address reads as all addresses. Product, address and producer ids are
 * exposed through IHasPriority. Product and Cost are checked through the column indexer and
 * IsValid. Save inserts while Id is empty and updates afterwards.
 */
using System;
using Common.NHibernate;
using NHibernate;

namespace DrateMex.Net.Client.Models.Inventory
{
	public class FixCost : BaseSync, IDataErrorInfo2, IHasPriority
	{
		public FixCost()
		{
		}

		public FixCost(Address address) : this()
		{
			Address = address;
		}

		public FixCost(Address address, Product product, Producer producer = null, decimal cost = 0)
			: this(address)
		{
			Product = product;
			// CatalogId is copied from product.Catalog at construction, so product and its Catalog
			// must both be non-null here.
			CatalogId = product.Catalog.GuidId;
			Producer = producer;
			Cost = cost;
		}

		public virtual Guid Id { get; set; }
		public virtual Address Address { get; set; }
	
		[Ignore]
		public virtual string AddressName => Address?.Name ?? "Все адреса";

		public virtual Product Product { get; set; }
		public virtual Guid? CatalogId { get; set; }
		public virtual Producer Producer { get; set; }
		public virtual decimal Cost { get; set; }

		Guid? IHasPriority.ProductId => Product?.GuidId;
		uint? IHasPriority.AddressId => Address?.Id;
		uint? IHasPriority.ProducerId => Producer?.Id;

		[Ignore]
		public virtual int? Priority { get; set; }
		/// <summary>
		/// Also requires a non-empty CatalogId, which the indexer does not check; a cost of exactly
		/// 0.1 fails.
		/// </summary>
		public virtual bool IsValid => Product != null
			&& CatalogId != null
			&& CatalogId != Guid.Empty
			&& Cost > 0.1m;

		public virtual void Save(ISession session)
		{
			IsNew = true;
			if (Id == Guid.Empty) {
				session.Save(this);
			} else {
				session.Update(this);
			}
		}

		public virtual void Delete(ISession session)
		{
			Hide();
			Save(session);
		}

		public virtual string this[string columnName]
		{
			get {
				if (columnName == nameof(Product) && Product == null)
					return "Не выбран товар!";
				// Any cost of 0.1 or less is flagged here, matching IsValid.
				if (columnName == nameof(Cost) && Cost <= 0.1m)
					return "Не указана фиксированная цена товара!";
				return null;
			}
		}

		public virtual string Error => null;

		public virtual string[] FieldsForValidate => new[] {
			nameof(Product),
			nameof(Cost)
		};
	}
}
