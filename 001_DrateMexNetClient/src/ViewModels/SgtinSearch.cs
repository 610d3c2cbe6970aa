/*
 * Lists the waybills whose ids were passed in for a searched code and lets the user open the
 * selected one. Load runs a single session query that fetches each waybill's supplier and address
 * along with it. The current selection decides whether EnterLine is available.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels
{
	public class SgtinSearch : SlimScreen
	{
		private Guid[] _searchIds;

		public SgtinSearch(Guid[] searchIds, string sgtin)
		{
			_searchIds = searchIds;
			DisplayName = $"КИЗ '{sgtin}' найден в накладных";

			// CanEnterLine tracks the selection and is true whenever a waybill is selected.
			CurrentLine.Select(x => x != null)
				.Subscribe(CanEnterLine);
		}

		public NotifyValue<Waybill> CurrentLine { get; set; }
		public NotifyValue<bool> CanEnterLine { get; set; }
		public NotifyValue<List<Waybill>> Lines { get; set; }

		public override async Task Load()
		{
			Lines.Value = await Session(s =>
				s.Query<Waybill>()
					.Fetch(w => w.Supplier)
					.Fetch(x => x.Address)
					.Where(x => _searchIds.Contains(x.Id))
					.ToList());
		}

		public void EnterLine()
		{
			// Returns quietly when called with nothing selected.
			if (CurrentLine.Value == null)
				return;

			Shell.OpenWaybill(CurrentLine.Value.Id);
		}
	}
}
