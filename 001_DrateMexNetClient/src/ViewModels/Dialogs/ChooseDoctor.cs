/*
 * Lists visible doctors whose name contains the search text, sorted by name; EnterItem accepts the
 * current row, Exit closes leaving WasCancelled true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// Picks the doctor of a check from the doctors directory, searched by name.
	/// </summary>
	public class ChooseDoctor : SlimScreen, ICancelable
	{
		public ChooseDoctor()
		{
			DisplayName = "Выбор врача";
			WasCancelled = true;
			// Reload signals and the search text share one throttle, so a burst of typing runs one
			// query; empty text lists all doctors, and CloseCancellation ends the subscription.
			DbReloadToken
				.Merge(SearchText)
				.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.SelectMany(_ => RxQuery(s => s.Query<Doctor>()
					.Where(x => !x.Hidden && (String.IsNullOrEmpty(SearchText.Value) || x.Name.Contains(SearchText.Value)))
					.OrderBy(x => x.Name)
					.ToList()))
				.Subscribe(Items, CloseCancellation.Token);
		}

		public NotifyValue<string> SearchText { get; set; }
		public NotifyValue<List<Doctor>> Items { get; set; }
		public NotifyValue<Doctor> CurrentItem { get; set; }
		public bool WasCancelled { get; private set; }

		public void EnterItem()
		{
			// With no row selected nothing happens and the dialog stays open.
			if (CurrentItem.Value == null)
				return;
			WasCancelled = false;
			TryClose();
		}

		public void Exit()
		{
			TryClose();
		}
	}
}
