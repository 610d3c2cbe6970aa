/*
 * Shows a reference book of priority records and lets users with write permission on reference
 * books add, edit and delete them. The list reloads whenever the tracked Priority table changes,
 * the search text changes or the address filter changes. These reloads are throttled so that a
 * burst of changes runs one query. Each reload replaces Items and keeps the current row selected
 * by its Id. Add and edit open an EditPriority dialog and put its resulting Item into the list.
 * Delete hides the chosen records through a session, after the user confirms.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Parts;
using Common.Tools;
using ReactiveUI;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class Priorities : SlimScreen, IPrintable
	{
		public ReactiveCollection<Priority> Items { get; } = new();
		public ReactiveCollection<Priority> SelectedItems { get; } = new();

		public Priorities()
		{
			AddressSelector = new(this);
			Items = new();
			SelectedItems = new();
			DisplayName = "Справочник приоритетов";
		}

		public NotifyValue<bool> CanAdd { get; set; }
		public NotifyValue<bool> CanDelete { get; set; }
		public NotifyValue<bool> CanEdit { get; set; }
		public NotifyValue<string> SearchText { get; set; }
		public AddressesFilterSaveState AddressSelector { get; }
		public NotifyValue<Priority?> CurrentItem { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();
			TrackDb(typeof(Priority));

			// All three triggers are merged before the throttle, so a database change and typing
			// in the search box can share one query.
			DbReloadToken
				.Merge(SearchText).Merge(AddressSelector.GetChanges())
				.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.SelectMany(_ => RxQuery(LoadItems))
				.Subscribe(x => {
					// The Id is saved before Reset because the reload brings new instances. The
					// new instance is selected by Id, or nothing is selected if the row is gone.
					var id = CurrentItem.Value?.Id;
					Items.Reset(x);
					if (id != null)
						CurrentItem.Value = x.FirstOrDefault(y => y.Id == id);
				}, CloseCancellation.Token);

			// Permission is read once here. Edit and delete also depend on a row being current, so
			// they are recomputed on each selection change.
			var canWrite = Login.HasWritePermission(PermissionItem.ReferenceBook);
			CanAdd.Value = canWrite;
			CurrentItem.Subscribe(x => {
				CanDelete.Value = x != null && canWrite;
				CanEdit.Value = x != null && canWrite;
			});
		}

		public override Task Load()
		{
			AddressSelector.SetSource(Addresses);
			return base.Load();
		}

		public List<Priority> LoadItems(IStatelessSession s)
		{
			// A null filter means no address restriction. Otherwise a priority passes if it has no
			// address or its address Id is selected. For example, with ids {3,5} selected, rows
			// for address 3, 5 or no address stay and a row for address 7 is dropped.
			var addresses = new uint[1];
			var address = AddressSelector.GetFilter();
			if (address != null)
				addresses = address.Any() ? address.Select(y => y.Id).ToArray() : new uint[1];
			var term = SearchText.Value;
			// Address, Product and Producer are fetched eagerly, which also lets the filter and
			// the sort use them.
			return s.Query<Priority>()
				.Fetch(x => x.Address)
				.Fetch(x => x.Product)
				.Fetch(x => x.Producer)
				.Where(x => (string.IsNullOrEmpty(term) || x.Product.Name.Contains(term))
					&& (address == null || (x.Address == null || addresses.Contains(x.Address.Id)))
					&& !x.Hidden)
				.OrderBy(x => x.Address.Id)
				.ThenBy(x => x.Product.Name).ToList();
		}

		public async Task Add()
		{
			if (!CanAdd)
				return;

			// Guid.Empty is passed when a new record is being created.
			var dlg = new EditPriority(Guid.Empty);
			await Dialog(dlg);
			var a = dlg.Item;
			Items.Add(a);
			CurrentItem.Value = a;
		}

		public async Task Edit()
		{
			await EnterItem();
		}

		public async Task EnterItem()
		{
			if (!CanEdit || !Login.HasWritePermission(PermissionItem.ReferenceBook))
				return;

			var dlg = new EditPriority(CurrentItem.Value.Id);
			await Dialog(dlg);
			// If a reload has already replaced the edited instance, IndexOf returns -1 and the
			// list is left as it is.
			var index = Items.IndexOf(CurrentItem.Value);
			if (index != -1)
			{
				Items[index] = dlg.Item;
				CurrentItem.Value = dlg.Item;
			}
		}

		public void UpdateData()
		{
			Update();
			NotifyDbChanged(typeof(Priority));
		}

		public async Task Delete()
		{
			if (!CanDelete)
				return;

			// With no multi-selection, the current row is what gets deleted.
			if (!SelectedItems.Any())
				SelectedItems.Add(CurrentItem.Value);
			var plural = SelectedItems.Count() > 1;
			if (!Confirm(plural ? "Удалить выбранные строки?" : "Удалить выбранную строку?"))
				return;

			var items = SelectedItems.ToArray();
			// Rows leave the UI list before the database write.
			items.Each(x => Items.Remove(x));
			var ids = items.Select(x => x.Id);
			await Session(s => {
				foreach (var id in ids)
				{
					var item = s.Load<Priority>(id);
					// Records are hidden, not removed, so the !Hidden filter in LoadItems keeps
					// them out of later reloads.
					item.Hide();
				}
			});
		}
	}
}
