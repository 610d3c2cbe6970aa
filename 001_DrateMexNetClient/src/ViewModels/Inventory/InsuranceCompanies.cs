/*
 * Shows a searchable list of insurance companies, lets users with reference-book write permission
 * add and edit them through a dialog, and hides the selected ones. Search text changes and
 * database reload signals are merged into one stream that re-runs LoadItems and pushes the result
 * into Items until the screen's close token is cancelled. Delete hides rows and then notifies an
 * InsuranceCompany change, which feeds back into that same reload stream.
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

namespace DrateMex.Net.Client.ViewModels.Inventory
{
    public class InsuranceCompanies : SlimScreen
    {
        public InsuranceCompanies()
        {
            DisplayName = "Справочник страховых компаний";
            SelectedItems = new List<InsuranceCompany>();

            TrackDb(typeof(InsuranceCompany));

            // Throttling waits for a pause in input before querying, so a burst of keystrokes
            // starts one query instead of one per key.
            Observable.Merge(DbReloadToken, SearchText)
                .Throttle(Consts.TextInputLoadTimeout, UiScheduler)
                .SelectMany(_ => RxQuery(LoadItems))
                .Subscribe(Items, CloseCancellation.Token);
        }

        public NotifyValue<string> SearchText { get; set; }
        public NotifyValue<List<InsuranceCompany>> Items { get; set; }
        public List<InsuranceCompany> SelectedItems { get; set; }
        public NotifyValue<InsuranceCompany> CurrentItem { get; set; }
        public NotifyValue<bool> CanAdd { get; set; }
        public NotifyValue<bool> CanDelete { get; set; }
        public NotifyValue<bool> CanEdit { get; set; }

        protected override void OnInitialize()
        {
            base.OnInitialize();
            var canWrite = Login.HasWritePermission(PermissionItem.ReferenceBook);
            CanAdd.Value = CanEdit.Value = canWrite;

            // canWrite is read once here; CanDelete then follows the current row and is true only
            // when a row is selected and the user may write.
            CurrentItem.Subscribe(x => CanDelete.Value = x != null && canWrite);
        }

        public List<InsuranceCompany> LoadItems(NHibernate.IStatelessSession s)
        {
            // A null or empty term returns every non-hidden company; otherwise a company matches
            // when the term is a substring of its Name, Inn or FullName. Results are ordered by
            // Name.
            var term = SearchText.Value;
            return s.Query<InsuranceCompany>()
                .Where(x => !x.Hidden && (string.IsNullOrEmpty(term)
                    || x.Name.Contains(term)
                    || x.Inn.Contains(term) || x.FullName.Contains(term)))
                .OrderBy(x => x.Name)
                .ToList();
        }

        public async Task Add()
        {
            await ExecuteAsync(new DialogResult(new EditInsuranceCompany(), false, false));
        }

        public async Task Edit()
        {
            await EnterItem();
        }

        public async Task EnterItem()
        {
            // The permission is checked here as well, so a call without write access opens no
            // dialog.
            if (CurrentItem.Value == null || !Login.HasWritePermission(PermissionItem.ReferenceBook))
                return;

            await new DialogResult(new EditInsuranceCompany(CurrentItem.Value.Id), false, false).ExecuteAsync();
        }

        void UpdateData()
        {
            Update();
            NotifyDbChanged(typeof(InsuranceCompany));
        }

        public async Task Delete()
        {
            if (!CurrentItem.HasValue)
                return;
            // With nothing multi-selected, the current row alone becomes the target; for example,
            // an empty selection plus one current row gives a count of 1 and the singular prompt.
            if (SelectedItems.Count == 0)
                SelectedItems.Add(CurrentItem.Value);

            var multi = SelectedItems.Count > 1;
            if (!Confirm(multi ? "Удалить выбранные строки?" : "Удалить выбранную строку?"))
                return;

            var deleteDocs = SelectedItems.ToArray();
            // Every company is checked before any is hidden, so one company with linked documents
            // aborts the whole batch with an EndUserException and nothing is changed.
            foreach (var company in deleteDocs)
            {
                var dependence = await Query(s => company.GetDependenceDocs(s));
                if (!string.IsNullOrEmpty(dependence))
                    throw new EndUserException($"Невозможно выполнить удаление страхового контрагента {company.Name}, т.к. с ним связаны документы: {dependence}.");
            }

            // Companies are hidden rather than deleted, so LoadItems stops listing them while
            // their rows stay in the database.
            await Session(s => {
                foreach (var item in deleteDocs) {
                    var c = s.Load<InsuranceCompany>(item.Id);
                    c.Hide();
                    s.Update(c);
                }
            });
            UpdateData();
        }
    }
}
