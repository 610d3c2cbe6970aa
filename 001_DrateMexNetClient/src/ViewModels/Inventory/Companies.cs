/*
 * Maintains the reference list of counterparties, with search, add and edit through the
 * EditCompany dialog, and hiding in place of deletion. Items reload when the Company tracking
 * token or the search text fires, throttled, and the query returns companies that are not hidden,
 * ordered by name. Write permission on the reference book, read once at initialization, enables
 * adding and editing. Deleting also needs a current item. Delete checks every chosen company for
 * linked documents before hiding any of them, then reloads and announces the Company change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using Caliburn.Micro;
using NHibernate;

#nullable enable

namespace DrateMex.Net.Client.ViewModels.Inventory
{
    public class Companies : SlimScreen, IPrintable
    {
        public Companies()
        {
            DisplayName = "Справочник контрагентов";
            SelectedItems = new List<Company>();

            TrackDb(typeof(Company));

            // The throttle waits until the input has paused before querying, so typing does not
            // start a query per keystroke. The subscription ends through CloseCancellation.
            Observable.Merge(DbReloadToken, SearchText)
                .Throttle(Consts.TextInputLoadTimeout, UiScheduler)
                .SelectMany(_ => RxQuery(LoadItems))
                .Subscribe(Items, CloseCancellation.Token);
        }

        public NotifyValue<string> SearchText { get; set; }
        public NotifyValue<List<Company>> Items { get; set; }

        public List<Company> SelectedItems { get; set; }
        public NotifyValue<Company?> CurrentItem { get; set; }
        public NotifyValue<bool> CanAdd { get; set; }
        public NotifyValue<bool> CanDelete { get; set; }
        public NotifyValue<bool> CanEdit { get; set; }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            var canWrite = Login.HasWritePermission(PermissionItem.ReferenceBook);
            CanAdd.Value = CanEdit.Value = canWrite;
            CurrentItem.Subscribe(x => CanDelete.Value = x != null && canWrite);
        }

        public List<Company> LoadItems(IStatelessSession s)
        {
            var term = SearchText.Value;
            // An empty term matches every company that is not hidden. Otherwise the term may occur
            // in the name, the INN or the full name.
            return s.Query<Company>()
                .Where(x => !x.Hidden
                    && (string.IsNullOrEmpty(term) || x.Name.Contains(term) || x.Inn.Contains(term) || x.FullName.Contains(term)))
                .OrderBy(x => x.Name)
                .ToList();
        }

        public async Task Add()
        {
            var model = new EditCompany();
            await ExecuteAsync(new DialogResult(model));
        }

        public async Task Edit()
        {
            await EnterItem();
        }

        public async Task EnterItem()
        {
            // EnterItem does nothing, without a message, when there is no current item or no write
            // permission. Edit relies on the same checks.
            if (CurrentItem.Value == null || !Login.HasWritePermission(PermissionItem.ReferenceBook))
                return;

            var model = new EditCompany(CurrentItem.Value.Id);
            await new DialogResult(model).ExecuteAsync();
        }

        void UpdateData()
        {
            Update();
            NotifyDbChanged(typeof(Company));
        }

        public async Task Delete()
        {
            // With nothing multi-selected, the current item alone is deleted. It is added to
            // SelectedItems itself, so it stays in that list.
            if (!CurrentItem.HasValue) return;
            if (!SelectedItems.Any())
                SelectedItems.Add(CurrentItem.Value);
            var warning = SelectedItems.Count() > 1 ? "Удалить выбранные строки?" : "Удалить выбранную строку?";
            if (!Confirm(warning)) return;

            var deleteDocs = SelectedItems.ToArray();

            // Every company is checked before any change is made, so one company with linked
            // documents aborts the whole deletion.
            foreach (var company in deleteDocs) {
                string? docs = await Query(s => company.GetDependenceDocs(s));

                if (!string.IsNullOrEmpty(docs)) {
                    throw new EndUserException($"Невозможно выполнить удаление контрагента {company.Name}, т.к. с ним связаны документы: {docs}.");
                }
            }

            // The companies are hidden, not removed. Each one is loaded by Id, marked with Hide
            // and updated within the same session call.
            await Session(s => {
                foreach (var company in deleteDocs)
                {
                    var entity = s.Load<Company>(company.Id);
                    entity.Hide();
                    s.Update(entity);
                }
            });
            UpdateData();
        }
    }
}
