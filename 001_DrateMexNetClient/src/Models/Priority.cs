using System;
using System.Collections.Generic;
using System.Linq;
using DrateMex.Net.Client.Models.Inventory;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.Models
{
	/// <summary>
	/// A priority rule: the product is to be sold first, at one address or at all (Address
	/// null), from one producer or any (Producer null).
	/// </summary>
	public class Priority : BaseSync, IDataErrorInfo2
	{
		public virtual Guid Id { get; set; }
		public virtual Address Address { get; set; }
		public virtual Product Product { get; set; }
		public virtual Producer Producer { get; set; }

		public virtual void Save(ISession session)
		{
			IsNew = true;
			session.SaveOrUpdate(this);
		}

		/// <summary>
		/// Gives each item the priority of the most specific visible rule matching its product:
		/// 1 for a rule naming the item's address and producer, 2 for one of the two, 3 for a
		/// rule naming neither; items no rule matches get none.
		/// </summary>
		public static void CalculatePriority(IStatelessSession session, IEnumerable<IHasPriority> items)
		{
			var list = items.ToList();
			var productIds = list.Where(x => x.ProductId != null).Select(x => x.ProductId.Value).Distinct().ToArray();
			var rules = productIds.Length == 0
				? new List<Priority>()
				: session.Query<Priority>()
					.Fetch(x => x.Address)
					.Fetch(x => x.Product)
					.Fetch(x => x.Producer)
					.Where(x => !x.Hidden && productIds.Contains(x.Product.GuidId))
					.ToList();
			var byProduct = rules.ToLookup(x => x.Product.GuidId);
			foreach (var item in list) {
				item.Priority = null;
				if (item.ProductId == null)
					continue;
				foreach (var rule in byProduct[item.ProductId.Value]) {
					if (rule.Address != null && rule.Address.Id != item.AddressId)
						continue;
					if (rule.Producer != null && rule.Producer.Id != item.ProducerId)
						continue;
					var rank = 3 - (rule.Address != null ? 1 : 0) - (rule.Producer != null ? 1 : 0);
					if (item.Priority == null || rank < item.Priority)
						item.Priority = rank;
				}
			}
		}

		public virtual string this[string columnName] =>
			columnName == nameof(Product) && Product == null ? "Не выбран товар" : null;

		public virtual string Error => null;

		public virtual string[] FieldsForValidate => new[] { nameof(Product) };
	}
}
