/*
 * Searchable product picker that reports through WasCancelled whether the user chose an item.
 * Database reloads, the active search term and the ShowAll toggle are merged and throttled by 30
 * ms. Each signal then runs LoadItems in the background and puts the result in Items. Choosing an
 * item clears WasCancelled and closes the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Linq;
using System.Reactive.Linq;
using System.Diagnostics.CodeAnalysis;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.ViewModels.Parts;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class Catalogs : SlimScreen, Models.Results.ICancelable
	{
		public Catalogs()
		{
			DisplayName = "Товары";
			// The screen counts as cancelled unless EnterItem runs.
			WasCancelled = true;
			SearchBehavior = new SearchBehavior(this, 3);
			SelectedItems = new List<Catalog>();
			DbReloadToken
				.Merge(SearchBehavior.ActiveSearchTerm)
				.Merge(ShowAll.Changed())
				.Throttle(TimeSpan.FromMilliseconds(30), Env.UiScheduler)
				.SelectMany(_ => RxQuery(IsAsyncOperationInProgress, LoadItems, ErrorHanding.None))
				.Subscribe(Items, CloseCancellation.Token);
		}

		public bool WasCancelled { get; private set; }

		public NotifyValue<bool> ShowAll { get; set; }

		public SearchBehavior SearchBehavior { get; set; }

		public NotifyValue<List<Catalog>> Items { get; set; }

		public NotifyValue<Catalog> CurrentItem { get; set; }

		public List<Catalog> SelectedItems { get; set; }

		public List<Catalog> LoadItems(NHibernate.IStatelessSession session)
		{
			var query = session.Query<Catalog>();
			// Without a term, every product is eligible; with one, FullName must contain it.
			if (!string.IsNullOrEmpty(SearchBehavior.ActiveSearchTerm.Value))
				query = query.Where(x => x.FullName.Contains(SearchBehavior.ActiveSearchTerm.Value));

			query = query.OrderBy(y => y.FullName);
			// Unless ShowAll is set, only the first 1000 products by name are returned.
			if (!ShowAll)
				query = query.Take(1000);
			return query.ToList();
		}

		[SuppressMessage("Gendarme.Rules.Correctness", "CheckParametersNullityInVisibleMethodsRule")]
		public void EnterItem()
		{
			// The flag is cleared before closing, so whoever reads it after the close sees a
			// confirmed choice.
			WasCancelled = false;
			TryClose();
		}
	}
}
