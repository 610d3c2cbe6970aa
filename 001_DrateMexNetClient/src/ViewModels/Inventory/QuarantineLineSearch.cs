/*
 * Searches lines of quarantine-transfer documents dated in the half-open range [begin, end),
 * skipping hidden documents. Every change of the active search term reruns the query; a non-empty
 * term keeps lines whose serial number or product contains it. Results are ordered by product,
 * with document and address fetched. EnterLine opens the owning document.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reactive.Linq;
using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Parts;
using Caliburn.Micro;
using NHibernate;
using NHibernate.Linq;
using ReactiveUI;
using Screen = Caliburn.Micro.Screen;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
		public class QuarantineLineSearch : SlimScreen
		{
			private DateTime begin;
			private DateTime end;

			public QuarantineLineSearch(DateTime begin, DateTime end)
			{
				DisplayName = "Поиск товара в документах перемещения в карантин";
				this.begin = begin;
				this.end = end;
				SearchBehavior = new SearchBehavior(this, 3);

				// Entering a line is possible only while a line is selected.
				CurrentLine.Select(x => x != null).Subscribe(CanEnterLine);
			}

			public SearchBehavior SearchBehavior { get; set; }
			public NotifyValue<QuarantineLine> CurrentLine { get; set; }
			public NotifyValue<bool> CanEnterLine { get; set; }
			public NotifyValue<List<QuarantineLine>> Lines { get; set; }

			protected override void OnInitialize()
			{
				base.OnInitialize();

				SearchBehavior.ActiveSearchTerm
					.SelectMany(v => RxQuery(IsAsyncOperationInProgress,
						s => {
							var q = s.Query<QuarantineLine>()
								.Where(l => l.Doc.Date >= begin && l.Doc.Date < end
									&& !l.Doc.Hidden);

							// The term is read from the current value when the query runs, not
							// from the emitted one.
							var term = SearchBehavior.ActiveSearchTerm.Value;
							if (!String.IsNullOrEmpty(term)) {
								q = q.Where(m => m.SerialNumber.Contains(term)
									|| m.Product.Contains(term));
							}

							var result = q.OrderBy(l => l.Product)
								.Fetch(l => l.Doc)
								.ThenFetch(l => l.Address)
								.ToList();
							return result;
						}, SlimScreen.ErrorHanding.None))
					.Subscribe(Lines);
			}

			public void EnterLine()
			{
				// Returns quietly when no line is selected.
				if (CurrentLine.Value == null)
					return;

				Shell.OpenDoc(CurrentLine.Value.Doc.Id, InventoryDocType.MoveToQuarantine);
			}
		}
}
