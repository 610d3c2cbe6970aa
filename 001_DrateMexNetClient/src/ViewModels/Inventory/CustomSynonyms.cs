/*
 * Lists custom synonyms that are not hidden, ordered by name, with an optional name filter, and
 * lets the user hide them. The constructor subscribes to the reload token and to the search term,
 * and each new value reruns the query into Items. CurrentItem drives CanDelete.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Parts;
using Common.Tools;
using NHibernate.Linq;
using NHibernate;
using System.Reactive.Linq;
using System.Reactive;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class CustomSynonyms : SlimScreen, IPrintable
	{
		public CustomSynonyms()
		{
			DisplayName = "Сопоставления товаров";
			SearchBehavior = new SearchBehavior(this, 3);
			SelectedItems = new List<CustomSynonym>();

			Observable.Merge(DbReloadToken, SearchBehavior.ActiveSearchTerm)
				.SelectMany(_ => RxQuery(s => {
					IQueryable<CustomSynonym> q = s.Query<CustomSynonym>().Where(x => !x.Hidden);
					if (!String.IsNullOrEmpty(SearchBehavior.ActiveSearchTerm.Value)) {
						q = q.Where(x => x.Name.Contains(SearchBehavior.ActiveSearchTerm.Value));
					}
					// Fetch loads each synonym's Product in the same query.
					return q.Fetch(x => x.Product).OrderBy(x => x.Name).ToList();
				}))
				.Subscribe(Items, CloseCancellation.Token);
		}

		public NotifyValue<List<CustomSynonym>> Items { get; set; }
		public NotifyValue<CustomSynonym> CurrentItem { get; set; }
		public List<CustomSynonym> SelectedItems { get; set; }
		public SearchBehavior SearchBehavior { get; set; }
		public NotifyValue<bool> CanDelete { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();
			CurrentItem.Subscribe(x => {
				// Permission is rechecked on every change of the current row.
				CanDelete.Value = x != null && Login.HasWritePermission(PermissionItem.ReferenceBook);
			});
		}

		public async Task Delete()
		{
			if (CurrentItem.Value == null)
				return;

			// The selection is copied, and the current row is used when nothing is selected.
			var items = SelectedItems.Count > 0
				? SelectedItems.ToList()
				: new List<CustomSynonym> { CurrentItem.Value };
			await Session(s => {
				foreach (var item in items) {
					// Each item is loaded by Id, so Hide and SaveOrUpdate act on the entity in
					// this session rather than on the grid's instance.
					var cs = s.Load<CustomSynonym>(item.Id);
					cs.Hide();
					s.SaveOrUpdate(cs);
				}
			});

			Update();
		}
	}
}
