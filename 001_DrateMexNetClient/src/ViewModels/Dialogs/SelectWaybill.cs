using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Results;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// Picks a waybill of the user's addresses: the period applies to the document, receipt or acceptance date,
	/// filtered by status, supplier and a number or supplier text. Entering a row chooses it.
	/// </summary>
	public class SelectWaybill : SlimScreen, ICancelable
	{
		public SelectWaybill()
		{
			DisplayName = "Выбор накладной";
			WasCancelled = true;
			Begin.Value = DateTime.Today.AddMonths(-1);
			End.Value = DateTime.Today;
			IsFilterByDocumentDate.Value = true;
			DocStatusesFilter.Value = SelectableHelper.FromEnum<WaybillStatus>();
			Suppliers.Value = new List<Selectable<Supplier>>();
		}

		public bool WasCancelled { get; private set; }
		public NotifyValue<bool> IsFilterByDocumentDate { get; set; }
		public NotifyValue<bool> IsFilterByWriteTime { get; set; }
		public NotifyValue<bool> IsFilterByAcceptDate { get; set; }
		public NotifyValue<DateTime> Begin { get; set; }
		public NotifyValue<DateTime> End { get; set; }
		public NotifyValue<IList<Selectable<WaybillStatus>>> DocStatusesFilter { get; set; }
		public NotifyValue<IList<Selectable<Supplier>>> Suppliers { get; set; }
		public NotifyValue<string> SearchText { get; set; }
		public NotifyValue<List<Waybill>> Items { get; set; }
		public NotifyValue<Waybill> CurrentItem { get; set; }

		public override async Task Load()
		{
			Suppliers.Value = (await Query(s => s.Query<Supplier>().OrderBy(x => x.Name).ToList()))
				.Select(x => new Selectable<Supplier>(x, x.Name))
				.ToList<Selectable<Supplier>>();
		}

		protected override void OnInitialize()
		{
			base.OnInitialize();
			// A radio button raises two changes, one off and one on: only the one turning on reloads.
			IsFilterByDocumentDate.Merge(IsFilterByWriteTime).Merge(IsFilterByAcceptDate).Where(x => x).Select(x => (object)x)
				.Merge(DbReloadToken).Merge(Begin.Changed()).Merge(End.Changed())
				.Merge(DocStatusesFilter.FilterChanged()).Merge(Suppliers.FilterChanged())
				.Merge(SearchText.Changed().Throttle(Consts.TextInputLoadTimeout, UiScheduler))
				.SelectMany(_ => RxQuery(LoadItems))
				.Subscribe(Items, CloseCancellation.Token);
		}

		// End is inclusive.
		public List<Waybill> LoadItems(IStatelessSession s)
		{
			var begin = Begin.Value.Date;
			var end = End.Value.Date.AddDays(1);
			var addressIds = Addresses.Select(x => x.Id).ToArray();
			var query = s.Query<Waybill>().Where(x => !x.Hidden && addressIds.Contains(x.Address.Id));
			if (IsFilterByWriteTime.Value)
				query = query.Where(x => x.WriteTime >= begin && x.WriteTime < end);
			else if (IsFilterByAcceptDate.Value)
				query = query.Where(x => x.AcceptDate >= begin && x.AcceptDate < end);
			else
				query = query.Where(x => x.DocumentDate >= begin && x.DocumentDate < end);
			if (DocStatusesFilter.IsFiltred()) {
				var statuses = DocStatusesFilter.GetValues();
				query = query.Where(x => statuses.Contains(x.Status));
			}
			if (Suppliers.IsFiltred()) {
				var ids = Suppliers.GetValues().Select(x => x.Id).ToArray();
				query = query.Where(x => ids.Contains(x.Supplier.Id));
			}
			var term = SearchText.Value;
			if (!string.IsNullOrEmpty(term))
				query = query.Where(x => x.ProviderDocumentId.Contains(term) || x.SupplierName.Contains(term));
			return query.Fetch(x => x.Address)
				.Fetch(x => x.Supplier)
				.OrderByDescending(x => x.DocumentDate)
				.ToList();
		}

		public void EnterItem()
		{
			if (CurrentItem.Value == null)
				return;
			WasCancelled = false;
			TryClose();
		}
	}
}
