/*
 * Lists non-hidden packages with their catalog entry, sorted by catalog full name and optionally
 * filtered by the search term. The list reloads whenever the database reload token or the active
 * search term fires. Write permission, read once at initialization, enables Add and, when an item
 * is selected, Delete. Delete hides the package instead of removing the row, and Add inserts the
 * package built by the AddPackage dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Parts;
using NHibernate;
using NHibernate.Linq;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
    public class Packaging : SlimScreen, IPrintable
    {
        public Packaging()
        {
            DisplayName = "Справочник упаковки";
            SearchBehavior = new SearchBehavior(this, 3);
           // The two sources have different value types, so they are merged as object; any signal
           // from either one reruns LoadItems.
           Observable.Merge<object>(DbReloadToken, SearchBehavior.ActiveSearchTerm)
                .SelectMany(_ => RxQuery(LoadItems))
                .Subscribe(Items);
        }
        ObservableCollection<Package> LoadItems(IStatelessSession s)
        {
            var q = s.Query<Package>().Where(x => !x.Hidden);
            // An empty term shows every non-hidden package.
            if (!string.IsNullOrEmpty(SearchBehavior.ActiveSearchTerm.Value))
                q = q.Where(x => x.Catalog.FullName.Contains(SearchBehavior.ActiveSearchTerm.Value));
            // Fetch loads each package's catalog in the same query, so the catalog name is
            // available for display.
            return q.Fetch(x => x.Catalog)
                    .OrderBy(x => x.Catalog.FullName)
                    .ToObservableCollection();
        }

        public SearchBehavior SearchBehavior { get; set; }
        public NotifyValue<bool> CanAdd { get; set; }
        public NotifyValue<bool> CanDelete { get; set; }

        public NotifyValue<Package> CurrentItem { get; set; }
        public NotifyValue<ObservableCollection<Package>> Items { get; set; }

        protected override void OnInitialize()
        {
            base.OnInitialize();
            var canWrite = Login.HasWritePermission(PermissionItem.ReferenceBook);
            CanAdd.Value = canWrite;
            // CanDelete follows the selection and is true only when an item is selected and the
            // user can write.
            CurrentItem.Subscribe(x => CanDelete.Value = x != null && canWrite);
        }

        public async Task Delete()
        {
            if (!CanDelete)
                return;
            var item = CurrentItem.Value;
            // Hide marks the package rather than deleting it, so the row stays and LoadItems
            // filters it out by Hidden.
            item.Hide();
            await Execute(s => s.Update(item));
            // The item is removed from the list in memory, with no reload.
            Items.Value.Remove(item);
        }

        public async Task Add()
        {
            var dialog = new AddPackage();
            await ExecuteAsync(new DialogResult(dialog, false, false));
            var package = dialog.Package;
            await Execute(s => s.Insert(package));
            // The new package is appended at the end, without re-sorting, until the next reload.
            Items.Value.Add(package);
        }
    }
}
