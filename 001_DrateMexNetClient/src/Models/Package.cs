using System;
using System.Linq;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// How a catalog form is packed: Quantity units per pack, sold from an opened pack in
	/// multiples of Divider.
	/// </summary>
	public class Package : BaseSync, Models.IDataErrorInfo2
	{
		// Set by Validate: the catalog already has a visible package.
		private bool _exists;

		public Package()
		{
		}

		public Package(Models.Catalog catalog, uint quantity, uint divider)
		{
			Catalog = catalog;
			Quantity = quantity;
			Divider = divider;
			IsNew = true;
		}

		public virtual Guid Id { get; set; }
		public virtual Models.Catalog Catalog { get; set; }
		public virtual uint Quantity { get; set; }
		public virtual uint Divider { get; set; }

		// Checks against the database what the indexer cannot: one visible package per catalog.
		public virtual void Validate(IStatelessSession session)
		{
			var guidId = Catalog?.GuidId;
			var id = Id;
			_exists = guidId != null
				&& session.Query<Package>().Any(x => x.Catalog.GuidId == guidId && !x.Hidden && x.Id != id);
		}

		public virtual string this[string columnName]
		{
			get {
				if (columnName == nameof(Catalog)) {
					if (Catalog == null)
						return "Не выбран товар";
					if (_exists)
						return "Для товара уже задана упаковка";
				}
				if (columnName == nameof(Quantity) && Quantity < 2)
					return "Количество в упаковке должно быть больше 1";
				if (columnName == nameof(Divider) && (Divider == 0 || Divider > Quantity || Quantity % Divider != 0))
					return "Делитель должен быть больше 0 и делить количество в упаковке без остатка";
				return null;
			}
		}

		public virtual string Error => null;

		public virtual string[] FieldsForValidate => new[] { nameof(Catalog), nameof(Quantity), nameof(Divider) };
	}
}
