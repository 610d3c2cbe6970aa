/*
 * Provides a product-picking dialog driven by a search term of at least three characters. Each
 * term runs an SQL query through Dapper, joining products, catalogs, catalog names and MNN names.
 * The query ranks name matches first. The result list sets the current row to its first entry. The
 * current row in turn loads its Catalog and its Product, and the catalog decides whether a
 * description can be shown. The dialog reports cancellation unless EnterItem closes it with a row
 * selected.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Parts;
using Dapper;
using ReactiveUI;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// Row shape for the Dapper query: the SQL column aliases match these property names.
	/// </summary>
	public class ProductLine
	{
		public Guid CatalogId { get; set; }
		public Guid ProductId { get; set; }
		public string Name { get; set; }
		public bool HaveOffers { get; set; }

		[Style(Description = "Жизненно важный")]
		public bool VitallyImportant { get; set; }
		public string? Mnn { get; set; }
	}

	public class ProductChooser : SlimScreen, ICancelable
	{
		public ProductChooser()
		{
			DisplayName = "Выберите товар";
			// Starts as cancelled, so any close other than EnterItem tells the caller nothing was
			// chosen.
			WasCancelled = true;

			SearchBehavior = new SearchBehavior(this, 3);
			SearchBehavior.ActiveSearchTerm.Value = "";
			SearchBehavior.ActiveSearchTerm.Subscribe(x => {
				if (string.IsNullOrEmpty(x))
					TryClose();
			});
			// Select builds one query per term, and Switch drops results of earlier terms, so only
			// the latest term's list reaches Items.
			DbReloadToken
				.Merge(SearchBehavior.ActiveSearchTerm.Cast<object>())
				.Select(_ => {
					return RxQuery(IsAsyncOperationInProgress, s => {
						var sql = @"
select c.GuidId as CatalogId, p.GuidId as ProductId, p.Name, c.VitallyImportant, m.Name as Mnn
from Products p
	join Catalogs c on c.GuidId = p.CatalogGuidId
	join CatalogNames cn on cn.Id = c.NameId
		left join Mnns m on cn.MnnId = m.Id
where (p.Name like @term or m.Name like @term)
and p.hidden = 0 and c.hidden = 0";

						if (string.IsNullOrEmpty(SearchBehavior.ActiveSearchTerm.Value))
							sql += $" limit {1000}";
						var term = SearchBehavior.ActiveSearchTerm.Value;
						// The term is wrapped in % for a substring match, so "asp" becomes "%asp%"
						// and is matched against both the product name and the MNN name.
						var result = s.Connection.Query<ProductLine>(sql, new { term = "%" + term + "%" });
						return result
							.OrderBy(x => {
								if (x.Name.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0) return 0;
								if (x.Mnn?.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0) return 1;
								return 100;
							})
							.ThenBy(x => x.Name).ToList();
					});
				})
				.Switch()
				.Subscribe(Items);

			// Each new list selects its first row, or null when the list is empty.
			Items.Subscribe(_ => CurrentItem.Value = Items.Value?.FirstOrDefault());

			CurrentItem
				.SelectMany(x => RxQuery(s => {
					if (x == null)
						return null;
					var catalogId = x.CatalogId;
					// The catalog is loaded with its Name and that name's Mnn, and the result
					// feeds CurrentCatalog.
					return s.Query<Catalog>()
						.Fetch(c => c.Name)
						.ThenFetch(n => n.Mnn)
						.FirstOrDefault(c => c.GuidId == catalogId);
				}))
				.Subscribe(CurrentCatalog, CloseCancellation.Token);

			CurrentItem
				.SelectMany(x => RxQuery(s => {
					if (x == null)
						return null;
					return s.Query<Product>()
						.Fetch(x => x.Catalog)
						.ThenFetch(x => x.Name)
						.FirstOrDefault(c => c.GuidId == x.ProductId);
				}))
				.Subscribe(CurrentProduct, CloseCancellation.Token);

			// A description can be shown only when the catalog's name has a DescriptionId.
			CurrentCatalog.Select(x => x?.Name?.DescriptionId != null)
				.Subscribe(CanShowDescription);
		}

		public bool WasCancelled { get; set; }
		public SearchBehavior SearchBehavior { get; set; }
		public NotifyValue<List<ProductLine>?> Items { get; set; }
		public NotifyValue<ProductLine?> CurrentItem { get; set; }
		public NotifyValue<Catalog?> CurrentCatalog { get; set; }
		public NotifyValue<Product?> CurrentProduct { get; set; }
		public NotifyValue<bool> CanShowDescription { get; set; }

		public void EnterItem()
		{
			if (CurrentItem.Value == null)
				return;
			// Cleared only when a row is selected, so the caller can treat the close as a
			// confirmed choice.
			WasCancelled = false;
			TryClose();
		}

		public void ShowDescription()
		{
			if (!CanShowDescription)
				return;
			// Opens the description document for the current catalog's name.
			Manager.ShowDialog(new DocModel<ProductDescription>(CurrentCatalog.Value.Name), null, null);
		}
	}
}
