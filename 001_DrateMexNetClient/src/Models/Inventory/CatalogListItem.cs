/*
 * Links one catalog entry to a CatalogList. Validation rejects an item whose Catalog is missing,
 * and CatalogName returns null in that case.
 */
using System;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Models.Inventory
{
	public class CatalogListItem : BaseNotify, IDataErrorInfo2
	{
		public CatalogListItem()
		{}

		public CatalogListItem(CatalogList catalogList, Catalog catalog)
		{
			CatalogList = catalogList;
			Catalog = catalog;
		}

		public virtual Guid Id { get; set; }
		public virtual CatalogList CatalogList { get; set; }
		public virtual Catalog Catalog { get; set; }
		public virtual string CatalogName => Catalog?.FullName;

		public virtual string this[string columnName] {
			get
			{
				if (columnName == nameof(Catalog) && Catalog == null)
					return "Поле 'Товар' должно быть заполнено";
				return null;
			}
		}

		public virtual string[] FieldsForValidate => new[] { nameof(Catalog) };
		public virtual string Error { get; }
	}
}
