/*
 * Doctor entity with a single Name field. The indexer validates it by column name, and the entity
 * is saved through an NHibernate session; Delete calls Hide and then reuses Save.
 */
using System;
using Common.Tools;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.Models.Inventory
{
	public class Doctor : BaseSync, IDataErrorInfo2
	{
		public virtual Guid Id { get; set; }
		public virtual string Name { get; set; }

		public Doctor()
		{
		}

		public Doctor(string name)
		{
			Name = name;
		}

		/// <summary>
		/// Only Name is checked: it returns a message when Name is null, empty or whitespace, and
		/// null for every other case or column.
		/// </summary>
		public virtual string this[string columnName] =>
			columnName == nameof(Name) && string.IsNullOrWhiteSpace(Name) ? "Поле 'Врач' должно быть заполнено" : null;

		public virtual string[] FieldsForValidate => new[] { nameof(Name) };
		public virtual string Error { get; }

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

		public override bool Equals(object obj)
		{
			// Two unsaved doctors (both Ids empty) fall back to base equality; otherwise the Ids
			// decide, so an unsaved doctor never equals a saved one.
			var d = obj as Doctor;
			if (d == null)
				return false;
			if (Id == Guid.Empty && d.Id == Guid.Empty)
				return base.Equals(obj);
			return Id == d.Id;
		}

		public override int GetHashCode()
		{
			if (Id == Guid.Empty)
				return base.GetHashCode();
			return Id.GetHashCode();
		}
	}
}
