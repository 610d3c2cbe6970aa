/*
 * Keeps a list of catalog forms that have stock for sale at the address, filtered by the search
 * term. Changes to the term and database reload signals go through one throttled pipeline, which
 * runs LoadItems only while an Address is set. LoadItems collects the distinct catalog ids of the
 * qualifying stock, loads those catalogs with their names, keeps the ones matching every word of
 * the term, and ranks them with Catalog.SortByScore. Each CurrentItem change is copied into
 * CurrentCatalog, which ShowDescription reads.
 */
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
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// First step of the cash desk's product search: the catalog forms that have stock for sale at the address.
	/// Choosing one closes it with WasCancelled cleared; CatalogStockChooser then opens the stock chooser.
	/// </summary>
	public class CatalogChooser : SlimScreenWithAddress, ICancelable
	{
		public CatalogChooser(string term = null)
		{
			DisplayName = "Поиск товара";
			WasCancelled = true;
			SearchBehavior = new SearchBehavior(this, 3);
			if (!String.IsNullOrEmpty(term))
				SearchBehavior.ActiveSearchTerm.Value = term;
			DbReloadToken
				.Merge(SearchBehavior.ActiveSearchTerm)
				.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.Where(_ => Address != null)
				.SelectMany(_ => RxQuery(IsAsyncOperationInProgress, LoadItems, ErrorHanding.None))
				.Subscribe(Items, CloseCancellation.Token);
			CurrentItem.Subscribe(x => CurrentCatalog.Value = x);
		}

		public bool WasCancelled { get; set; }
		public SearchBehavior SearchBehavior { get; set; }
		public NotifyValue<List<Catalog>> Items { get; set; }
		public NotifyValue<Catalog> CurrentItem { get; set; }
		public NotifyValue<Catalog> CurrentCatalog { get; set; }

		public List<Catalog> LoadItems(IStatelessSession s)
		{
			// This keeps only stock with a positive retail cost that is not bound to an internet
			// order, the same filter RelatedProducts uses.
			var catalogIds = Stock.AvailableStocks(s, Address)
				.Where(x => x.RetailCost > 0 && x.InternetOrderId == null)
				.Select(x => x.CatalogGuidId)
				.Distinct()
				.ToArray();
			var term = SearchBehavior.ActiveSearchTerm.Value?.Trim() ?? "";
			var catalogs = s.Query<Catalog>()
				.Fetch(x => x.Name)
				.Where(x => catalogIds.Contains(x.GuidId))
				.ToList()
				.Where(x => term.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
					.All(w => x.FullName?.IndexOf(w, StringComparison.CurrentCultureIgnoreCase) >= 0));
			return Catalog.SortByScore(catalogs, x => x.FullName, term);
		}

		public void EnterItem()
		{
			if (CurrentItem.Value == null)
				return;
			WasCancelled = false;
			TryClose();
		}

		public void ShowDescription()
		{
			if (CurrentCatalog.Value?.Name?.DescriptionId == null)
				return;
			Manager.ShowDialog(new DocModel<ProductDescription>(CurrentCatalog.Value.Name.DescriptionId.Value));
		}
	}
}
