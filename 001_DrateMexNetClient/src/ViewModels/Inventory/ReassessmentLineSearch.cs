/*
 * Searches reassessment lines whose document date lies in a fixed range and opens the owning
 * document. Each time SearchBehavior publishes an active term, a query runs through RxQuery and
 * its list goes into Lines. The current selection drives CanEnterLine and EnterLine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Parts;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class ReassessmentLineSearch : SlimScreen
	{
		public ReassessmentLineSearch(DateTime begin, DateTime end)
		{
			DisplayName = "Поиск товара в документах переоценки";
			this.begin = begin;
			this.end = end;
			SearchBehavior = new SearchBehavior(this, 3);
			// CanEnterLine is true exactly while a line is selected.
			CurrentLine.Select(x => x != null)
				.Subscribe(CanEnterLine);
		}

		public SearchBehavior SearchBehavior { get; set; }
		public NotifyValue<ReassessmentLine> CurrentLine { get; set; }
		public NotifyValue<bool> CanEnterLine { get; set; }
		public NotifyValue<List<ReassessmentLine>> Lines { get; set; }
		private DateTime begin;
		private DateTime end;

		protected override void OnInitialize()
		{
			base.OnInitialize();

			SearchBehavior.ActiveSearchTerm.SelectMany(v => RxQuery(IsAsyncOperationInProgress, s => {
					// The range is half-open. With begin at midnight of one day and end at the
					// next midnight, only that first day matches. Hidden documents are left out.
					var query = s.Query<ReassessmentLine>()
						.Where(l => l.Doc.Date >= begin && l.Doc.Date < end && !l.Doc.Hidden);
					var term = SearchBehavior.ActiveSearchTerm.Value;
					if (!string.IsNullOrEmpty(term)) {
						// An empty term skips this filter, so every line in the range is listed.
						query = query.Where(m => m.SerialNumber.Contains(term) || m.Product.Contains(term));
					}
					var lines = query
						.OrderBy(l => l.Product)
						.Fetch(l => l.Doc).ThenFetch(x => x.Address)
						.ToList();
					return lines;
				}, SlimScreen.ErrorHanding.None))
				.Subscribe(Lines);
		}

		public void EnterLine()
		{
			if (CurrentLine.Value == null)
				return;
			// With no selection, nothing is opened.
			Shell.OpenDoc(CurrentLine.Value.Doc.Id, Contract.InventoryDocType.Reassessment);
		}
	}
}
