/*
 * Lists storage shelves filtered by a set of addresses and a search term, and lets users with
 * write permission on the reference book add, rename and hide them. The constructor merges reload,
 * search and address-filter changes into one stream that reruns LoadItems through RxQuery and
 * pushes each result into Items. Load passes Addresses to the selector before the base load runs.
 * OnInitialize sets CanAdd and CanDelete from that permission. Each edit is written through
 * Env.Query and followed by Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Orders;
using DrateMex.Net.Client.ViewModels.Parts;
using DynamicData;
using DynamicData.Binding;
using NHibernate;
using NHibernate.Linq;

using Common.Tools;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
    public class StorageShelves : SlimScreen, IPrintable
	{
		public StorageShelves()
		{
			DisplayName = "Места хранения товара";
            AddressSelector = new AddressesFilterSaveState(this);
			SearchBehavior = new SearchBehavior(this);

            // A signal from any of the three sources reloads the whole list, not just the changed
            // part.
            Observable.Merge(
                    Observable.Merge(DbReloadToken, SearchBehavior.ActiveSearchTerm),
                    AddressSelector.GetChanges())
                .SelectMany(_ => RxQuery(LoadItems))
                .Subscribe(Items);
		}

        public List<StorageShelf> LoadItems(IStatelessSession session)
        {
            var term = SearchBehavior.ActiveSearchTerm.Value;
            var addresses = AddressSelector.GetFilter();
            var query = session.Query<StorageShelf>();
            // A null filter means no address restriction; otherwise shelves with no address still
            // pass.
            if (addresses != null)
            {
                query = query.Where(x => x.Address == null || addresses.Contains(x.Address));
            }

            // Hidden shelves are always excluded, and an empty term matches everything else.
            // Catalog names are searched only from three characters: "ab" matches shelf values
            // only, while "abc" also matches catalog full names.
            return query.Where(x => !x.Hidden && (String.IsNullOrEmpty(term)
                    || x.Value.Contains(term)
                    || (term != null && term.Length > 2 && x.Catalog != null && x.Catalog.FullName != null
                        && x.Catalog.FullName.Contains(term))))
                .Fetch(x => x.Catalog)
                .Fetch(x => x.Address)
                .OrderBy(x => x.Catalog.FullName)
            .ToList();
        }

        public SearchBehavior SearchBehavior { get; set; }
        public AddressesFilterSaveState AddressSelector { get; }
        public NotifyValue<List<StorageShelf>> Items { get; set; }
        public NotifyValue<StorageShelf> CurrentItem { get; set; }
        public bool WasCancelled { get; set; }
        public NotifyValue<bool> CanAdd { get; set; }
        public NotifyValue<bool> CanDelete { get; set; }

        public override Task Load()
        {
            AddressSelector.SetSource(Addresses);
            return base.Load();
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            // Permission is read once here, so CanDelete tracks the selection but not later
            // permission changes.
            var canWrite = Login.HasWritePermission(PermissionItem.ReferenceBook);
            CanAdd.Value = canWrite;
            CurrentItem.Subscribe(x => CanDelete.Value = x != null && canWrite);
        }

        public async Task EnterItem()
        {
            if (CurrentItem.Value == null || !Login.HasWritePermission(PermissionItem.ReferenceBook))
                return;

            var dlg = new EditStorageShelf(CurrentItem.Value.Value);
            await ExecuteAsync(new DialogResult(dlg));
            // Nothing is saved when the dialog leaves the value unchanged.
            if (CurrentItem.Value.Value != dlg.Value.Value)
            {
                CurrentItem.Value.Value = dlg.Value.Value;
                CurrentItem.Value.IsNew = true;
                await Env.Query(s => s.Update(CurrentItem.Value));
                Update();
            }
        }

        public async Task Add()
        {
            var address = Addresses.Length > 0 ? Addresses[0] : null;
            // The loop has no break; each pass opens a fresh dialog, and the address chosen in one
            // pass becomes the default for the next new shelf.
            while (true) {
                var dlg = new AddStorageShelf(new StorageShelf {
                    Id = Guid.NewGuid(),
                    Address = address
                });
                await ExecuteAsync(new DialogResult(dlg));
                dlg.Item.IsNew = true;
                await Env.Query(s => s.Insert(dlg.Item));
                Update();
                address = dlg.Item.Address;
            }
        }

        public async Task Delete()
        {
            if (CurrentItem.Value == null)
            {
                return;
            }
            // Deleting hides the shelf rather than removing the row, so the update plus reload
            // drops it from the list through the Hidden filter.
            CurrentItem.Value.Hide();
            await Env.Query(s => s.Update(CurrentItem.Value));
            Update();
        }
    }
}
