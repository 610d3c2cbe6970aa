using System;
using System.Collections.Generic;
using System.Linq;
using Common.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels;
using DrateMex.Net.Client.ViewModels.Inventory;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.Models
{
	/// <summary>
	/// A catalog form of a drug (name plus form); the flags drive markups and the registers.
	/// </summary>
	public class Catalog
	{
		public Catalog()
		{
		}

		public Catalog(string fullName)
		{
			FullName = fullName;
			GuidId = Guid.NewGuid();
			Custom = true;
			IsNew = true;
		}

		public virtual uint Id { get; set; }
		public virtual Guid GuidId { get; set; }
		public virtual CatalogName Name { get; set; }
		public virtual string FullName { get; set; }
		public virtual string Form { get; set; }
		public virtual Category Category { get; set; }
		public virtual bool VitallyImportant { get; set; }
		public virtual bool MandatoryList { get; set; }
		public virtual bool Narcotic { get; set; }
		public virtual bool Toxic { get; set; }
		public virtual bool Combined { get; set; }
		public virtual bool Other { get; set; }
		public virtual bool IsPKU { get; set; }
		// The kind of a controlled drug (ПКУ) as the goods' cards name it, after the filters of the same kinds.
		[Ignore]
		public virtual string PKU => (Narcotic ? FilterType.PKUNarcotic : Toxic ? FilterType.PKUToxic : Combined ? FilterType.PKUCombined
			: Other ? FilterType.PKUOther : IsPKU ? FilterType.PKU : (FilterType?)null)?.GetDescription();
		// Made on this workstation rather than received from the server.
		public virtual bool Custom { get; set; }
		public virtual bool Hidden { get; set; }
		public virtual bool IsNew { get; set; }

		/// <summary>
		/// Visible catalog forms whose name holds every word of the term, best matches first.
		/// </summary>
		public static List<Catalog> Search(IStatelessSession session, string term)
		{
			term = term?.Trim() ?? "";
			var query = session.Query<Catalog>().Where(x => !x.Hidden);
			foreach (var word in term.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
				query = query.Where(x => x.FullName.Contains(word));
			return SortByScore(query.Take(1000).ToList(), x => x.FullName, term);
		}

		/// <summary>
		/// Orders items by how well their text matches the term: equal, then starting with it,
		/// then a word starting with it, then holding it anywhere, then the rest; ties by text.
		/// </summary>
		public static List<T> SortByScore<T>(IEnumerable<T> items, Func<T, string> text, string term)
		{
			term = term?.Trim() ?? "";
			return items.OrderBy(x => Score(text(x), term))
				.ThenBy(x => text(x), StringComparer.CurrentCultureIgnoreCase)
				.ToList();
		}

		private static int Score(string value, string term)
		{
			if (String.IsNullOrEmpty(term))
				return 0;
			value = value ?? "";
			if (value.Equals(term, StringComparison.CurrentCultureIgnoreCase))
				return 0;
			if (value.StartsWith(term, StringComparison.CurrentCultureIgnoreCase))
				return 1;
			var index = value.IndexOf(term, StringComparison.CurrentCultureIgnoreCase);
			if (index > 0 && !Char.IsLetterOrDigit(value[index - 1]))
				return 2;
			return index > 0 ? 3 : 4;
		}

		public override string ToString() => FullName;
	}
}
