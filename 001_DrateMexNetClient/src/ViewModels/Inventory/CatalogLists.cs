/*
 * Lists the product lists that are not hidden, filtered by a name substring, and lets users with
 * reference-book write permission add, open and delete them. Search text changes and database
 * reload signals are throttled and run LoadItems in the background, with results going to Items.
 * Add and Delete work through dialogs or a session and then refresh the list. Delete also
 * announces the change through NotifyDbChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class CatalogLists : SlimScreen
	{
		public CatalogLists()
		{
			DisplayName = "Списки товаров";
			SelectedItems = new List<DrateMex.Net.Client.Models.Inventory.CatalogList>();
			TrackDb(typeof(DrateMex.Net.Client.Models.Inventory.CatalogList));

			// This subscription is made in the constructor and ends when the screen's close
			// cancellation token fires.
			Observable.Merge(DbReloadToken, SearchText)
				.Throttle(Consts.TextInputLoadTimeout, UiScheduler).SelectMany(_ =>
					RxQuery(LoadItems))
				.Subscribe(Items, CloseCancellation.Token);
		}

		public NotifyValue<string> SearchText { get; set; }

		public NotifyValue<List<DrateMex.Net.Client.Models.Inventory.CatalogList>> Items { get; set; }

		public List<DrateMex.Net.Client.Models.Inventory.CatalogList> SelectedItems { get; set; }

		public NotifyValue<DrateMex.Net.Client.Models.Inventory.CatalogList> CurrentItem { get; set; }

		public NotifyValue<bool> CanAdd { get; set; }

		public NotifyValue<bool> CanEdit { get; set; }

		public NotifyValue<bool> CanDelete { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();
			// Permission is read once at initialization. Edit and delete availability then follow
			// whether a row is current.
			var canWrite = Login.HasWritePermission(PermissionItem.ReferenceBook);
			CanAdd.Value = canWrite;
			CurrentItem.Subscribe(x => {
				CanDelete.Value = x != null && canWrite;
				CanEdit.Value = x != null && canWrite;
			});
		}

		public List<DrateMex.Net.Client.Models.Inventory.CatalogList> LoadItems(NHibernate.IStatelessSession s)
		{
			var term = SearchText.Value;
			var query = s.Query<DrateMex.Net.Client.Models.Inventory.CatalogList>().Fetch(x => x.Address)
				.Where(x => !x.Hidden);

			// A null or empty term applies no name filter.
			if (!string.IsNullOrEmpty(term))
				query = query.Where(x => x.Name.Contains(term));

			return query.OrderBy(x => x.Name).ToList();
		}

		public async System.Threading.Tasks.Task Add()
		{
			// With no addresses nothing is created. Otherwise the new list is bound to the first
			// address.
			if (Addresses.Length == 0)
				return;
			var l = new DrateMex.Net.Client.Models.Inventory.CatalogList(Addresses[0]);
			// Once the dialog finishes, the screen refreshes and opens the editor for the new
			// list's Id.
			await Dialog(new AddCatalogList(l));
			Update();
			Shell.Navigate(new EditCatalogList(l.Id));
		}

		public void Edit()
		{
			EnterItem();
		}

		public void EnterItem()
		{
			// Permission is checked here too, so both Edit and direct entry require write access.
			if (CurrentItem.Value == null || !Login.HasWritePermission(PermissionItem.ReferenceBook))
				return;

			Shell.Navigate(new EditCatalogList(CurrentItem.Value.Id));
		}

		public async System.Threading.Tasks.Task Delete()
		{
			if (!CurrentItem.HasValue)
				return;

			// With no multi-selection, the current row alone is deleted.
			if (!SelectedItems.Any())
				SelectedItems.Add(CurrentItem.Value);

			// More than one row switches the prompt to the plural wording; a single row gets the
			// singular question.
			var needConfirm = SelectedItems.Count() > 1;
			if (!Confirm(needConfirm ? "Удалить выбранные строки?" : "Удалить выбранную строку?"))
				return;

			// The selection is copied to an array before the asynchronous session uses it.
			var deleteDocs = SelectedItems.ToArray();
			await Session(s => {
				foreach (var d in deleteDocs) {
					// Each list is loaded by Id and removes itself through its own Delete with the
					// session.
					var doc = s.Load<DrateMex.Net.Client.Models.Inventory.CatalogList>(d.Id);
					doc.Delete(s);
				}
			});
			UpdateData();
		}

		/// <summary>
		/// Refreshes this screen, then signals other listeners that catalog lists changed.
		/// </summary>
		void UpdateData()
		{
			Update();
			NotifyDbChanged(typeof(DrateMex.Net.Client.Models.Inventory.CatalogList));
		}
	}
}
