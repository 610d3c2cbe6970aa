using System;
using System.Linq;
using System.Linq.Expressions;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using NHibernate;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// Storage location of a catalog item at an address, held as free text in Value; Type tells
	/// whether it is a storage shelf or a shop window, and the indexer reports missing required
	/// fields.
	/// </summary>
	public class StorageShelf : BaseSync, IDataErrorInfo2
	{
		public StorageShelf(Address address, Catalog catalog, string value, StorageShelfEnum type)
		{
			Address = address;
			Catalog = catalog;
			Value = value;
			Type = type;
			// Entries built here are flagged as new, while the parameterless constructor leaves
			// the flag untouched.
			IsNew = true;
		}

		public StorageShelf()
		{
		}

		public virtual Guid Id { get; set; }
		public virtual Address Address { get; set; }
		public virtual Catalog Catalog { get; set; }
		public virtual string Value { get; set; }
		public virtual StorageShelfEnum Type { get; set; }

		/// <summary>
		/// Names the three columns that the indexer below checks.
		/// </summary>
		public virtual string[] FieldsForValidate => new[] { "Address", "Catalog", "Value" };
		public virtual string Error => null;

		/// <summary>
		/// Returns a required-field message when the named column is empty, and null for a filled
		/// column or any other column name.
		/// </summary>
		public virtual string this[string columnName] {
			get {
				if (columnName == "Address" && Address == null)
					return "Поле 'Адрес' должно быть заполнено";
				if (columnName == "Catalog" && Catalog == null)
					return "Поле 'Товар' должно быть заполнено";
				if (columnName == "Value" && String.IsNullOrEmpty(Value))
					return "Поле 'Место хранения' должно быть заполнено";
				return null;
			}
		}

		/// <summary>
		/// Invalid entries are dropped; otherwise the entry is saved only when no visible entry has
		/// the same type, catalog and value, and Address plays no part in the match.
		/// </summary>
		public static void TryCreateStorage(ISession session, StorageShelf storage)
		{
			if (!Util.IsValid(storage))
				return;

			var count = session.Query<StorageShelf>()
				.Where(x => !x.Hidden)
				.Count(x => x.Type == storage.Type
					&& x.Catalog == storage.Catalog
					&& x.Value == storage.Value);
			if (count == 0)
				session.Save(storage);
		}

		/// <summary>
		/// The text is taken from stock.StorageShelf or stock.ShopWindow by type, and empty text
		/// stops here; a new entry is saved only when the catalog was found and no visible match
		/// exists.
		/// </summary>
		public static void TryCreateStorage(ISession session, Stock stock, StorageShelfEnum type)
		{
			var catalog = session.Query<Catalog>().FirstOrDefault(x => x.GuidId == stock.CatalogGuidId);
			var value = type == StorageShelfEnum.StorageShelf ? stock.StorageShelf : stock.ShopWindow;
			if (String.IsNullOrEmpty(value))
				return;

			var count = session.Query<StorageShelf>()
				.Where(x => !x.Hidden)
				.Where(x => x.Type == type)
				.Where(x => x.Value == value)
				.Count(x => x.Catalog == catalog);
			if (catalog != null && count == 0) {
				session.Save(new StorageShelf(stock.Address, catalog, value, type));
			}
		}

		/// <summary>
		/// Same steps as the synchronous overload, awaiting each session call.
		/// </summary>
		public static async System.Threading.Tasks.Task TryCreateStorage(ISessionAsync sessionAsync, Stock stock, StorageShelfEnum type)
		{
			var catalog = await sessionAsync.Query<Catalog>().FirstOrDefault(x => x.GuidId == stock.CatalogGuidId);
			var value = type == StorageShelfEnum.StorageShelf ? stock.StorageShelf : stock.ShopWindow;
			if (String.IsNullOrEmpty(value))
				return;

			var count = await sessionAsync.Query<StorageShelf>()
				.Where(x => !x.Hidden)
				.Where(x => x.Type == type)
				.Where(x => x.Value == value)
				.Count(x => x.Catalog == catalog);
			if (catalog != null && count == 0) {
				await sessionAsync.Save(new StorageShelf(stock.Address, catalog, value, type));
			}
		}

		/// <summary>
		/// Fills the line's shop-window or shelf field, chosen by Type, only when that field is
		/// empty, so an existing value is kept.
		/// </summary>
		public virtual void Apply(WaybillLine line)
		{
			if (Type == StorageShelfEnum.ShopWindow) {
				if (String.IsNullOrEmpty(line.ShopWindow))
					line.ShopWindow = Value;
			}
			else {
				if (String.IsNullOrEmpty(line.StorageShelf))
					line.StorageShelf = Value;
			}
		}
	}
}
