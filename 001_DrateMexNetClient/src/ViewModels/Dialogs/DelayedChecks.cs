/*
 * Shows open delayed checks with a positive number, filtered by address, search term and ticked
 * cashiers, and lets the user restore one check or delete a selection. InitPage wires the reactive
 * pipelines: each database reload refreshes the cashier list, and changes to the filters or
 * reloads rerun LoadItems into Items. Moving the current check loads its lines into Lines.
 * WasCancelled starts true and is cleared only by a confirmed restore, so the caller can tell
 * whether a check was picked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Parts;
using Caliburn.Micro;
using DynamicData;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	public class DelayedChecks : SlimScreenWithAddress, IPrintable, ICancelable
	{
		public DelayedChecks()
		{
			InitPage();

			// Stays true unless EnterItem confirms a restore, so closing any other way reads as
			// cancellation.
			WasCancelled = true;

			// Starts empty so Delete can test and extend the selection directly.
			SelectedItems.Value = new List<Check>();
		}

		public NotifyValue<IList<Selectable<uint>>> Cashiers { get; set; }
		public SearchBehavior SearchBehavior { get; set; }
		public NotifyValue<List<Check>> Items { get; set; }
		public NotifyValue<List<Check>> SelectedItems { get; set; }
		public NotifyValue<Check> CurrentItem { get; set; }
		public NotifyValue<List<CheckLine>> Lines { get; set; }
		public NotifyValue<CheckLine> CurrentLine { get; set; }
		public AddressSelector AddressSelector { get; set; }
		public bool WasCancelled { get; set; }

		private List<Selectable<Address>> addressFields;

		public override Task Load()
		{
			AddressSelector.Init();
			if (addressFields != null && addressFields.Count > 0)
				AddressSelector.Addresses = addressFields;
			return null;
		}

		public void EnterItem()
		{
			if (CurrentItem.Value == null)
				return;
			if (!Confirm("Восстановить отложенный чек?"))
				return;
			WasCancelled = false;
			TryClose();
		}

		public async Task Delete()
		{
			// With nothing multi-selected, the highlighted check becomes the single item to
			// delete.
			if (!SelectedItems.Value.Any())
				SelectedItems.Value.Add(CurrentItem.Value);

			var few = SelectedItems.Value.Count > 1;

			if (!Confirm(few ? "Удалить выбранные документы?" : "Удалить выбранный документ?"))
				return;

			// Copied to an array so the session callback walks a fixed set of checks.
			var deleteDocs = SelectedItems.Value.ToArray();
			await Session(s => {
				foreach (var d in deleteDocs) {
					var doc = s.Load<Check>(d.Id);
					doc.DeleteDelayed(Config, s);
				}
			});
			Update();
		}

		protected override void OnDeactivate(bool close)
		{
			AddressSelector.OnDeactivate();
			base.OnDeactivate(close);
		}

		private void InitPage()
		{
			SearchBehavior = new SearchBehavior(this, 3);
			AddressSelector = new AddressSelector(this, "Все адреса");

			DisplayName = "Отложенные чеки";
			TrackDb(typeof(Check));

			// Cashiers are re-queried as id/name selectables on every database reload.
			DbReloadToken.SelectMany(_ =>
					RxQuery(s => s.Query<Cashier>()
						.Select(x => new Selectable<uint>(x.Id, x.Name))
						.ToList()))
				.Subscribe(Cashiers);

			// The cashier branch merges property changes of every entry in each new cashier list,
			// so ticking a cashier reloads the checks; a null list contributes nothing.
			Observable.Merge(AddressSelector.FilterChanged.Cast<object>(),
					DbReloadToken,
					SearchBehavior.ActiveSearchTerm,
					Cashiers.SelectMany(x => x?.Select(p => RxHelper.Changed(p)).Merge() ?? Observable.Empty<EventPattern<PropertyChangedEventArgs>>()))
				.Throttle(Consts.FilterUpdateTimeout, UiScheduler)
				.SelectMany(_ => RxQuery(IsAsyncOperationInProgress, LoadItems, ErrorHanding.None))
				.Subscribe(Items);

			CurrentItem.SelectMany(_ => RxQuery(IsAsyncOperationInProgress, s => {
					// Without a current check the lines list is cleared.
					if (!CurrentItem.HasValue)
						return new List<CheckLine>();

					return s.Query<CheckLine>()
						.Where(x => x.Doc.Id == CurrentItem.Value.Id)
						.Fetch(y => y.Stock)
						.ToList();
				}, ErrorHanding.None))
				.Subscribe(Lines);
		}

		private List<Check> LoadItems(IStatelessSession s)
		{
			var query = s.Query<Check>()
				.Where(x => x.Status == CheckStatus.Open && x.Number > 0)
				.Where(c => AddressSelector.GetActiveFilter().Contains(c.Address));
			if (!String.IsNullOrEmpty(SearchBehavior.ActiveSearchTerm.Value)) {
				var term = SearchBehavior.ActiveSearchTerm.Value;
				query = query.Where(x => x.Description.Contains(term)
					|| x.Lines.Any(y => y.Product.Contains(term)));
			}
			// With 3 cashiers and 2 ticked, only those two ids match; with none ticked nothing
			// matches; with all 3 ticked no cashier filter applies, so checks without a LoginId
			// also show.
			if (Cashiers.Value != null && Cashiers.Value.Count > 0) {
				var selectedCashiers = Cashiers.Value.Where(x => x.IsSelected).Select(x => x.Item).ToArray();
				if (selectedCashiers.Length != Cashiers.Value.Count)
					query = query.Where(x => selectedCashiers.Length > 0 && x.LoginId != null && selectedCashiers.Contains(x.LoginId.Value));
			}
			// Sorted newest first, with each check's address loaded in the same query.
			return query.OrderByDescending(x => x.Date)
				.Fetch(x => x.Address)
				.ToList();
		}
	}
}
