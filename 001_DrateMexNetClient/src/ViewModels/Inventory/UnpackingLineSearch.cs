/*
 * Searches unpacking document lines whose document date falls in a window fixed at construction
 * and whose document is not hidden. Each active search term from SearchBehavior runs a session
 * query through RxQuery, and the resulting list is pushed into Lines. EnterLine opens the document
 * of the selected line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Parts;
using Caliburn.Micro;
using NHibernate.Linq;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
    public class UnpackingLineSearch : SlimScreen
    {
        /// <summary>
        /// Window bounds: begin is inclusive and end is exclusive.
        /// </summary>
        private DateTime begin;
        private DateTime end;

        public UnpackingLineSearch(DateTime begin, DateTime end)
        {
            DisplayName = "Поиск товара в документах распаковки";

            this.begin = begin;
            this.end = end;
            SearchBehavior = new SearchBehavior(this);

            // CanEnterLine is true only while a line is selected.
            CurrentLine.Select(x => x != null)
                .Subscribe(CanEnterLine);
        }

        public SearchBehavior SearchBehavior { get; set; }
        public NotifyValue<UnpackingLine> CurrentLine { get; set; }
        public NotifyValue<bool> CanEnterLine { get; set; }
        public NotifyValue<List<UnpackingLine>> Lines { get; set; }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            SearchBehavior.ActiveSearchTerm.SelectMany(v => RxQuery(
                    IsAsyncOperationInProgress,
                    s =>
                    {
                        var query = s.Query<UnpackingLine>()
                            .Where(l => l.Doc.Date >= begin && l.Doc.Date < end && !l.Doc.Hidden);
                        // The term is read from ActiveSearchTerm.Value rather than from the
                        // emitted value v.
                        var term = SearchBehavior.ActiveSearchTerm.Value;
                        // A null or empty term leaves only the date and hidden filters.
                        if (!string.IsNullOrEmpty(term))
                            query = query.Where(m => m.SerialNumber.Contains(term) || m.Product.Contains(term));

                        // Doc and its Address are fetched eagerly in the same query, and ToList
                        // materializes the results inside the session.
                        var result = query.OrderBy(l => l.Product)
                            .Fetch(l => l.Doc).ThenFetch(x => x.Address)
                            .ToList();

                        return result;
                    }))
                .Subscribe(Lines);
        }

        public void EnterLine()
        {
            if (CurrentLine.Value == null)
                return;

            Shell.OpenDoc(CurrentLine.Value.Doc.Id, DrateMex.Contract.InventoryDocType.Unpacking);
        }
    }
}
