/*
 * Stores a per-address minimum stock rule for a product, optionally narrowed to a producer, with a
 * threshold quantity and an optimal quantity. The column indexer rejects a missing product, a
 * threshold above the optimal quantity, and a zero threshold paired with a nonzero optimal
 * quantity. Saving sets IsNew and picks insert or update by whether Id is still empty; deleting
 * calls Hide and then saves, so these methods remove no row. Query loads address, product and
 * producer eagerly, and QueryConflicts finds other producer-specific rules for the same address
 * and product.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Commands;
using Common.NHibernate;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.Models.Inventory
{
	public class MinimumResidue : BaseSync, IDataErrorInfo2, IHasPriority
	{
		/// <summary>
		/// New rules start selected.
		/// </summary>
		private bool _selected = true;

		public MinimumResidue()
		{
		}

		public MinimumResidue(Address address) : this()
		{
			Address = address;
		}

		public MinimumResidue(Address address, Product product, Producer producer = null) : this(address)
		{
			Product = product;
			// Product.Catalog must be set; its GuidId becomes the catalog key that IsValid checks.
			this.CatalogId = product.Catalog.GuidId;
			Producer = producer;
		}

		public virtual Guid Id { get; set; }
		public virtual Address Address { get; set; }
		public virtual Product Product { get; set; }
		public virtual Guid? CatalogId { get; set; }
		public virtual Producer Producer { get; set; }

		[Description("Неснижаемый остаток")]
		public virtual uint ThresholdQuantity { get; set; }

		[Description("Оптимальный остаток")]
		public virtual uint OrderQuantity { get; set; }

		public virtual bool MandatoryList { get; set; }
		[SnakeCase] public virtual string ABCGroup { get; set; }

		[Ignore]
		public virtual bool Selected
		{
			get => _selected;
			set
			{
				// Notifies only on a real change, so setting the same value raises nothing.
				if (_selected != value)
				{
					_selected = value;
					OnPropertyChanged();
				}
			}
		}

		public virtual bool IsValid => Product != null
			&& CatalogId != null
			&& CatalogId != Guid.Empty;

		public virtual string this[string columnName]
		{
			get
			{
				// Messages quote the Description attribute texts of the two quantity properties.
				var threshold = $@"""{DataGridHelper.GetDescription<MinimumResidue>(x => x.ThresholdQuantity)}""";
				var order = $@"""{DataGridHelper.GetDescription<MinimumResidue>(x => x.OrderQuantity)}""";

				if (columnName == nameof(Product)
					&& Product == null)
					return @"Не выбран товар!";
				// Threshold 5 with optimal 3 reports this error on both quantity columns.
				if ((columnName == nameof(ThresholdQuantity) || columnName == nameof(OrderQuantity))
					&& ThresholdQuantity > OrderQuantity)
					return @"Значение параметра " + threshold + @" превышает " + order + @"!";
				// Threshold 0 with optimal 4 fails here; 0 and 0 is accepted.
				if ((columnName == nameof(ThresholdQuantity) || columnName == nameof(OrderQuantity))
					&& ThresholdQuantity == 0 && OrderQuantity > 0)
					return @"Если значение параметра " + threshold + @" равно 0, то значение параметра " + order + @" также должно быть равно 0!";
				return null;
			}
		}

		public virtual string Error { get; }

		public virtual string[] FieldsForValidate
		{
			get
			{
				return new string[] {
			nameof(Product),
			nameof(ThresholdQuantity),
			nameof(OrderQuantity),
		};
			}
		}

		Guid? IHasPriority.ProductId => Product?.GuidId;
		uint? IHasPriority.ProducerId => Producer?.Id;
		/// <summary>
		/// Address is read without a null check, so a rule must have an address before priority
		/// lookup.
		/// </summary>
		uint? IHasPriority.AddressId => Address.Id;
		[Ignore]
		public virtual int? Priority { get; set; }

		public virtual void Save(ISession session)
		{
			// IsNew is set on both the insert and the update path.
			IsNew = true;
			if (Id == Guid.Empty)
				session.Save(this);
			else
				session.Merge(this);
		}

		public virtual void Delete(ISession session)
		{
			Hide();
			Save(session);
		}

		public virtual void Save(IStatelessSession session)
		{
			IsNew = true;
			if (Id == Guid.Empty)
				session.Insert(this);
			else
				session.Update(this);
		}

		public virtual void Delete(IStatelessSession session)
		{
			Hide();
			Save(session);
		}

		public static IQueryable<MinimumResidue> Query(IStatelessSession db)
		{
			return db.Query<MinimumResidue>()
				.Fetch(x => x.Address)
				.Fetch(x => x.Product)
				.Fetch(x => x.Producer);
		}

		public virtual MinimumResidue Clone()
		{
			// A shallow copy: the clone shares the same Address, Product and Producer objects.
			return (MinimumResidue)MemberwiseClone();
		}

		public virtual IQueryable<MinimumResidue> QueryConflicts(IQueryable<MinimumResidue> query)
		{
			// Matches only rows that have a producer, whatever this rule's own producer is, and
			// excludes this rule by Id.
			return query.Where(x => x.Address == Address
				&& x.Product == Product
				&& x.Producer != null
				&& x.Id != Id);
		}
	}
}
