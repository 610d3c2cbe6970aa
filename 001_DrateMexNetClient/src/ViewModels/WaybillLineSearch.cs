/*
 * Each active search term from SearchBehavior runs one query on a stateless session for visible
 * lines of visible waybills in the period, and the result fills Lines until the screen closes.
 * EnterLine then hands the chosen line's waybill to the shell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.ViewModels.Parts;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels
{
	/// <summary>
	/// Lines of the waybills of a period that match the search term (product or series); entering a line opens
	/// its waybill.
	/// </summary>
	public class WaybillLineSearch : SlimScreen
	{
		private readonly DateTime begin;
		private readonly DateTime end;

		// begin is inclusive, end exclusive.
		public WaybillLineSearch(DateTime begin, DateTime end)
		{
			DisplayName = "Поиск товара в накладных";
			this.begin = begin;
			this.end = end;
			SearchBehavior = new SearchBehavior(this, 3);
			// The base constructor has already created CurrentLine and CanEnterLine, so they can
			// be wired here.
			CurrentLine.Select(x => x != null).Subscribe(CanEnterLine);
		}

		public SearchBehavior SearchBehavior { get; }
		public NotifyValue<List<WaybillLine>> Lines { get; set; }
		public NotifyValue<WaybillLine> CurrentLine { get; set; }
		public NotifyValue<bool> CanEnterLine { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();
			// With ErrorHanding.None, a failed query is only logged and yields nothing, so later
			// terms still search.
			SearchBehavior.ActiveSearchTerm
				.SelectMany(term => RxQuery(IsAsyncOperationInProgress, s => {
					var query = s.Query<WaybillLine>()
						.Where(x => !x.Hidden && !x.Waybill.Hidden
							&& x.Waybill.DocumentDate >= begin && x.Waybill.DocumentDate < end);
					// An empty term lists every line of the period.
					if (!string.IsNullOrEmpty(term))
						query = query.Where(x => x.Product.Contains(term) || x.SerialNumber.Contains(term));
					// Fetch loads each line's waybill with the query, because EnterLine reads
					// Waybill.Id after the session is gone.
					return query.Fetch(x => x.Waybill)
						.OrderBy(x => x.Product)
						.ToList();
				}, ErrorHanding.None))
				.Subscribe(Lines, CloseCancellation.Token);
		}

		public void EnterLine()
		{
			if (CurrentLine.Value == null)
				return;
			Shell.OpenWaybill(CurrentLine.Value.Waybill.Id);
		}
	}
}
