/*
 * A named list of catalog entries bound to one address, or to all addresses when Address is null.
 * Deletion is soft: the list is hidden and saved, and every MarkupAssortment that points to it is
 * hidden too. Equality follows the Id once one is assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateMex.Net.Client.Helpers;
using Common.Tools;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.Models.Inventory
{
	public class CatalogList : BaseSync
	{
		public CatalogList()
		{}

		public CatalogList(Address address)
		{
			Address = address;
		}

		public CatalogList(Address address, string name) : this(address)
		{
			Name = name;
		}

		public virtual Guid Id { get; set; }
		public virtual Address Address { get; set; }
		public virtual string AddressName => Address?.NameExt ?? "Все адреса";
		public virtual string Name { get; set; }
		public virtual ISet<CatalogListItem> Lines { get; set; }

		public virtual void Save(ISession session)
		{
			IsNew = true;

			// An empty Id means the list has not been saved yet, so it is inserted; otherwise it
			// is updated.
			if (Id == Guid.Empty)
			{
				session.Save(this);
				return;
			}

			session.Update(this);
		}

		public virtual void Delete(ISession session)
		{
			Hide();
			Save(session);

			// Hides every markup assortment tied to this list, so none of them outlive it.
			var markupAssortments = session.Query<MarkupAssortment>()
				.Where(x => x.CatalogList.Id == Id)
				.ToList();
			markupAssortments.Each(x => {
				x.Hide();
				session.Save(x);
			});
		}

		public virtual string this[string columnName] {
			get
			{
				if (columnName == nameof(Name) && string.IsNullOrWhiteSpace(Name))
					return "Поле 'Наименование' должно быть заполнено";
				return null;
			}
		}

		public virtual string[] FieldsForValidate => new[] { nameof(Name) };
		public virtual string Error { get; }

		public override bool Equals(object obj)
		{
			var other = obj as CatalogList;
			if (other == null)
				return false;
			if (Id == Guid.Empty && other.Id == Guid.Empty)
				return base.Equals(obj);
			return Id == other.Id;
		}

		public override int GetHashCode()
		{
			if (Id == Guid.Empty)
				return base.GetHashCode();
			return Id.GetHashCode();
		}
	}
}
