/*
 * Dialog for picking a sale check to base a return on. It lists the checks for the chosen day and
 * the screen's address, optionally narrowed by document number. Any change to the date or search
 * text, or any DbReloadToken signal, is throttled and then runs LoadData through RxQuery, and each
 * result replaces Items. EnterItem closes with WasCancelled false only when a check is selected;
 * closing any other way keeps the true set at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Common.Tools;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory.Cashbox
{
	public class SelectReturnCheck : SlimScreenWithAddress, ICancelable
	{
		public SelectReturnCheck()
		{
			WasCancelled = true;
			DisplayName = "Выберете чек для возврата";
			Date.Value = DateTime.Today;

			// Throttle folds bursts of typing or date changes within Consts.TextInputLoadTimeout
			// into one query. SelectMany runs that query off the triggering event, and its list is
			// pushed into Items.
			DbReloadToken
				.Merge(Date.Changed())
				.Merge(SearchText.Changed())
				.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.SelectMany(_ => RxQuery(IsAsyncOperationInProgress,
					LoadData,
					ErrorHanding.None))
				.Subscribe(Items);
		}

		public List<Check> LoadData(IStatelessSession s)
		{
			var term = SearchText.Value;
			// The date test covers midnight of the chosen day up to, but not including, the next
			// midnight. A null or empty term turns off the number filter, and any other term
			// matches as a substring of NumberDoc.
			var query = Check.Query(s)
				.Where(x =>
					x.Date >= Date.Value
					&& x.Date < Date.Value.AddDays(1)
					&& x.Address == Address
					&& (string.IsNullOrEmpty(term) || x.NumberDoc.Contains(term))
					//Необходимо предоставить продавцу возможность сформировать чек возврата на основе первичного чека с типом продажи клиенту
					&& x.CheckType == CheckType.SaleBuyer);

			var checks = query.OrderByDescending(x => x.Date).ToList();
			// Each listed check runs one more query for the checks whose OwnerCheck is that check.
			// For example, returns of 100 and 50 give ReturnSum 150, and a check with no returns
			// gets 0.
			checks.ForEach(x => {
				// маркер уже возвращённых чеков для отображения
				var returnedChecks = Check.Query(s).Where(q => q.OwnerCheck.Id == x.Id).ToList();
				x.ReturnSum = returnedChecks.Sum(q => q.RetailSum);
			});
			return checks;
		}

		public NotifyValue<List<Check>> Items { get; set; }
			= new NotifyValue<List<Check>>(new List<Check>());

		public NotifyValue<Check> CurrentItem { get; set; }
			= new NotifyValue<Check>();

		public NotifyValue<DateTime> Date { get; set; }
			= new NotifyValue<DateTime>();

		public NotifyValue<string> SearchText { get; set; }
			= new NotifyValue<string>();

		public bool WasCancelled { get; private set; }

		/// <summary>
		/// Does nothing when no check is selected, so the dialog stays open.
		/// </summary>
		public void EnterItem()
		{
			if (CurrentItem.Value == null)
				return;

			WasCancelled = false;
			TryClose();
		}
	}
}
