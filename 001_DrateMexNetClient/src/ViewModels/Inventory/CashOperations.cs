/*
 * Shows cash deposits and withdrawals for a date range, filtered by address, cashier and operation
 * type, with their total. Changes from the address selector, the type filter, both dates and each
 * cashier's selection flag are merged and throttled on the UI scheduler. Database reload signals
 * are then added, and each signal reruns one background query whose result lands in Items. Every
 * new Items value rebuilds the one-row total in Stat. The cashier list is reloaded on each
 * database reload, and Load must give the selector its address source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using Caliburn.Micro;
using Common.Tools;
using NHibernate.Linq;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class CashOperations : SlimScreen, IPrintable
	{
		public CashOperations()
		{
			AddressSelector = new AddressesFilterSaveState(this);
			// The default range is the last seven days: on the 10th, Begin is the 3rd and End is
			// the 10th.
			Begin.Value = DateTime.Today.AddDays(-7);
			End.Value = DateTime.Today;
			ChangeDate.Value = DateTime.Today;
			DisplayName = "Внесений/изъятий денежных средств";
		}

		public AddressesFilterSaveState AddressSelector { get; }

		protected override void OnInitialize()
		{
			base.OnInitialize();

			TrackDb(typeof(CashOperation));

			Items.Subscribe(x => {
				var stat = new CashOperationsStat();
				// A null list gives a total of 0, so Stat always holds exactly one row.
				stat.Amount.Value = x?.Sum(y => y.Amount) ?? 0;
				Stat.Value = new List<CashOperationsStat> { stat };
			});

			// Each reload rebuilds the cashier choices as selectable Id/Name pairs, which restarts
			// the per-cashier change tracking below.
			DbReloadToken.SelectMany(_ => RxQuery(s => s.Query<Cashier>()
				.Select(x => new Selectable<uint>(x.Id, x.Name)).ToList()))
				.Subscribe(Cashiers);

			// Each new cashier list is subscribed to per item, so toggling any cashier reruns the
			// query. A null list contributes no signals.
			Observable.Merge(AddressSelector.GetChanges(),
				RxHelper.Changed(CashOperationFilter),
				RxHelper.Changed<Selectable<Address>[]>(AddressSelector),
				Begin.Select(x => (object)x),
			    End.Select(x => (object)x),
			    Cashiers.SelectMany(x => x?.Select(p => RxHelper.Changed(p)).Merge() ?? Observable.Empty<EventPattern<System.ComponentModel.PropertyChangedEventArgs>>()))
				.Throttle(Consts.FilterUpdateTimeout, UiScheduler)
				.Merge(DbReloadToken)
				.SelectMany(_ => RxQuery(IsAsyncOperationInProgress, s => {
					// Adding a day to End includes operations later on the End date: End = 10th
					// gives Date <= 11th 00:00.
					var query = s.Query<CashOperation>().Where(c => c.Date <= End.Value.AddDays(1) && c.Date >= Begin.Value);
					var addresses = AddressSelector.GetFilter();
					if (addresses != null)
						query = query.Where(x => addresses.Contains(x.Address));
					// An empty or null cashier list applies no cashier condition.
					if (Cashiers.Value != null && Cashiers.Value.Count > 0) {
						var selectedCashiers = Cashiers.Value.Where(x => x.IsSelected).Select(x => x.Item).ToArray();
						// When every cashier is selected the filter is skipped, keeping the query
						// free of a full Id list.
						if(selectedCashiers.Length != Cashiers.Value.Count)
							query = query.Where(x => selectedCashiers.Contains(x.LoginId));
					}
					// All matches neither branch, so no type condition is added.
					if (CashOperationFilter.Value == CashOperationTypeFilter.Deposite)
						query = query.Where(w => w.Type == CashOperationType.Deposite);
					else if (CashOperationFilter.Value == CashOperationTypeFilter.Withdrawal)
						query = query.Where(w => w.Type == CashOperationType.Withdrawal);
					// Newest operations come first, and Address is fetched in the same query so
					// the grid can show it.
					return query
						.OrderByDescending(x => x.Date)
						.Fetch(x => x.Address)
						.ToList();
				}, ErrorHanding.None))
				.Subscribe(Items);
		}

		public NotifyValue<DateTime> Begin { get; set; }
		public NotifyValue<DateTime> End { get; set; }
		public NotifyValue<DateTime> ChangeDate { get; set; }
		public NotifyValue<IList<Selectable<uint>>> Cashiers { get; set; }
		public NotifyValue<CashOperationTypeFilter> CashOperationFilter { get; set; }
		public NotifyValue<List<CashOperation>> Items { get; set; }
		public NotifyValue<List<CashOperationsStat>> Stat { get; set; }
		public NotifyValue<CashOperation> CurrentItem { get; set; }

		public override System.Threading.Tasks.Task Load()
		{
			// The selector gets its addresses here, before the base load runs.
			AddressSelector.SetSource(Addresses);
			return base.Load();
		}

		public class CashOperationsStat : BaseNotify
		{
			public CashOperationsStat()
			{
			}

			public NotifyValue<decimal> Amount { get; set; } = new NotifyValue<decimal>();
		}

		/// <summary>
		/// The Description texts supply the labels shown for each filter choice.
		/// </summary>
		public enum CashOperationTypeFilter
		{
			[System.ComponentModel.Description("Все")]
			All = 0,
			[System.ComponentModel.Description("Изъятие")]
			Withdrawal = 1,
			[System.ComponentModel.Description("Внесение")]
			Deposite = 2
		};
	}
}
