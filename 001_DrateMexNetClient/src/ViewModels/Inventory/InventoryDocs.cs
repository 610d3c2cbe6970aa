/*
 * Lists surplus inventory documents, filtered by a date filter and an address selector, and lets
 * the user create, open, delete and post them. Database reload signals and changes to either
 * filter are merged into one stream that re-runs Update(IStatelessSession) and resets Items with
 * the result until the screen closes. Delete and Post act on the multi-selection, falling back to
 * the current row, and skip already posted documents. They then clear the selection and notify
 * InventoryDoc and Stock changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Parts;
using DrateMex.Net.Client.ViewModels.Waybills;
using Caliburn.Micro;
using Common.Tools;
using Microsoft.Win32;
using NHibernate;
using NHibernate.Linq;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
    public class InventoryDocs : SlimScreen, IPrintable
    {
        public ReactiveCollection<InventoryDoc> Items { get; } = new ReactiveCollection<InventoryDoc>();
        public ReactiveCollection<InventoryDoc> SelectedItems { get; set; }
        public NotifyValue<InventoryDoc> CurrentItem { get; set; }
        public NotifyValue<bool> CanDelete { get; set; }
        public NotifyValue<bool> CanOpen { get; set; }
        public NotifyValue<bool> CanPost { get; set; }
        public SimpleDocFilter Filter { get; } = new SimpleDocFilter(30);
        public AddressesFilterSaveState AddressSelector { get; }

        public InventoryDocs()
        {
            AddressSelector = new AddressesFilterSaveState(this);
            SelectedItems = new ReactiveCollection<InventoryDoc>();

            // Open needs only a current row, while Delete and Post are enabled only for a row in
            // the Opened status.
            CurrentItem.Subscribe(x =>
            {
                CanOpen.Value = x != null;
                CanDelete.Value = x != null && x.Status == DocStatus.Opened;
                CanPost.Value = x != null && x.Status == DocStatus.Opened;
            });

            DisplayName = "Излишки";
            TrackDb(typeof(InventoryDoc));

            Observable.Merge(DbReloadToken, Filter.GetChanges(), AddressSelector.GetChanges())
                .SelectMany(_ => RxQuery(Update))
                .Subscribe(x => Items.Reset(x), CloseCancellation.Token);
        }

        public override Task Load()
        {
            // The selector receives the available addresses before the base load runs.
            AddressSelector.SetSource(Addresses);
            return base.Load();
        }

        public IList<InventoryDoc> Update(IStatelessSession session)
        {
            var query = Filter.Query<InventoryDoc>(session.Query<InventoryDoc>());
            var addresses = AddressSelector.GetFilter();
            // A null filter means no address restriction; otherwise only documents whose Address
            // is in the returned set are kept.
            if (addresses != null)
                query = query.Where(x => addresses.Contains(x.Address));

            // Address is fetched in the same query, and the newest documents come first.
            return query.Where(x => !x.Hidden)
                .Fetch(x => x.Address)
                .OrderByDescending(x => x.Date)
                .ToList();
        }

        public IEnumerable<IResult> Create()
        {
            // Without any address no document can be created, so the coroutine ends without
            // yielding a result.
            if (Addresses.Length == 0)
                yield break;

            // The new document is bound to the first address; after the dialog result completes,
            // the list refreshes and the editor opens for doc.Id.
            var doc = new InventoryDoc(Addresses[0], App, Login);
            yield return new DialogResult(new CreateInventoryDoc(doc), false, false);
            Update();
            Shell.Navigate(new EditInventoryDoc(doc.Id));
        }

        public void Open()
        {
            if (!CanOpen)
                return;
            Shell.Navigate(new EditInventoryDoc(CurrentItem.Value.Id));
        }

        public void OpenOperationReport()
        {
            Shell.Navigate(new ActionLog(DrateMex.Contract.LogDocType.Инвентаризация));
        }

        public async Task Delete()
        {
            if (!CanDelete)
                return;
            if (SelectedItems.Count == 0)
                SelectedItems.Add(CurrentItem.Value);

            var multi = SelectedItems.Count > 1;
            if (!Confirm(multi ? "Удалить выбранные документы?" : "Удалить выбранный документ?"))
                return;
            // Posted documents only trigger a warning; for example, three selected with one posted
            // shows the warning and deletes the other two.
            if (SelectedItems.Any(x => !x.IsNotPosted))
                Manager.Warning("Обнаружены проведенные документы, они удалены не будут!");

            var deleteDocs = SelectedItems.Where(x => x.IsNotPosted).ToArray();
            await Session(s => {
                foreach (var doc in deleteDocs) {
                    var loaded = s.Load<InventoryDoc>(doc.Id);
                    loaded.Delete(s);
                }
            });
            // Clearing keeps the removed documents from lingering in the selection for the next
            // Delete or Post.
            SelectedItems.Clear();

            UpdateData();
        }

        public async Task Post()
        {
            if (SelectedItems.Count == 0)
                SelectedItems.Add(CurrentItem.Value);

            var multi = SelectedItems.Count > 1;
            if (!Confirm(multi ? "Провести выбранные документы?" : "Провести выбранный документ?"))
                return;

            var docs = SelectedItems.Where(x => x.IsNotPosted).ToArray();
            // Marking.TryScan runs for each unposted document one at a time, before the UI lock is
            // taken and before anything is posted.
            foreach (var doc in docs)
                await Marking.TryScan(this, doc);

            // The UI stays locked through posting and the refresh, and the using block releases
            // the lock even if posting throws.
            using (TryLockUI2()) {
                await Session(s => {
                   foreach (var doc in docs) {
                       var loaded = s.Load<InventoryDoc>(doc.Id);
                       loaded.Post(s);
                   }
                });
                SelectedItems.Clear();
                UpdateData();
            }
        }

        /// <summary>
        /// Stock is notified along with InventoryDoc, so screens tracking either type reload.
        /// </summary>
        void UpdateData()
        {
            Update();
            NotifyDbChanged(typeof(InventoryDoc));
            NotifyDbChanged(typeof(Stock));
        }

        public void EnterItem()
        {
            Open();
        }
    }
}
