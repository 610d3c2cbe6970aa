/*
 * Lists the waybills of a period and of the chosen addresses. The list reloads when a waybill
 * change is signalled, when either date changes, or when the address choice changes; each reload
 * runs LoadItems through RxQuery and puts the result into Waybills, which then rebuilds the totals
 * row. Create, Delete and EnterWaybill act on this list. A scanned code opens the search of the
 * waybills that hold it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Inventory;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels
{
	/// <summary>
	/// The waybills of the chosen addresses received in a period (Views.WaybillsView; the name Waybills belongs to
	/// the namespace of the waybill screens): a manual waybill is created here, an unposted one deleted, Enter opens one.
	/// </summary>
	public class WaybillsViewModel : SlimScreen, IBarcodeAware
	{
		// The totals row under the grid, on the paths of its columns.
		public class WaybillsTotalRow
		{
			public string ProviderDocumentId { get; set; } = "Итого:";
			public decimal Sum { get; set; }
			public decimal RetailSum { get; set; }
		}

		/// <summary>
		/// Always a single row, rebuilt from each new list of waybills.
		/// </summary>
		private List<WaybillsTotalRow> waybillsTotal = new List<WaybillsTotalRow>();

		public WaybillsViewModel()
		{
			DisplayName = "Документы";
			AddressSelector = new AddressesFilterSaveState(this);
			Begin.Value = DateTime.Today.AddMonths(-1);
			End.Value = DateTime.Today;
			TrackDb(typeof(Waybill));
			DbReloadToken
				.Merge(Begin.Changed())
				.Merge(End.Changed())
				.Merge(AddressSelector.GetChanges())
				.SelectMany(_ => RxQuery(IsAsyncOperationInProgress, LoadItems))
				.Subscribe(Waybills, CloseCancellation.Token);
			Waybills.Subscribe(x => WaybillsTotal = new List<WaybillsTotalRow> {
				new WaybillsTotalRow {
					// An empty or null list gives zero sums rather than no row.
					Sum = x?.Sum(y => y.Sum) ?? 0,
					RetailSum = x?.Sum(y => y.RetailSum) ?? 0,
				}
			});
		}

		public AddressesFilterSaveState AddressSelector { get; }
		public NotifyValue<DateTime> Begin { get; set; }
		public NotifyValue<DateTime> End { get; set; }
		public NotifyValue<List<Waybill>> Waybills { get; set; }
		public NotifyValue<Waybill> CurrentWaybill { get; set; }
		public NotifyValue<bool> CanCreate { get; set; }
		public NotifyValue<bool> CanDelete { get; set; }

		public List<WaybillsTotalRow> WaybillsTotal
		{
			get => waybillsTotal;
			private set {
				waybillsTotal = value;
				// A plain property, so the change has to be raised by hand for the grid to rebind.
				NotifyOfPropertyChange(nameof(WaybillsTotal));
			}
		}

		protected override void OnInitialize()
		{
			base.OnInitialize();
			// Without a login or the write permission, both Create and Delete stay disabled.
			var canWrite = Login?.HasWritePermission(PermissionItem.WaybillDoc) ?? false;
			CanCreate.Value = canWrite;
			// Only an unposted waybill can be deleted.
			CurrentWaybill.Select(x => x != null && x.IsNotPosted && canWrite).Subscribe(CanDelete);
		}

		public override Task Load()
		{
			AddressSelector.SetSource(Addresses);
			return base.Load();
		}

		// The period takes whole days: End is inclusive.
		public List<Waybill> LoadItems(IStatelessSession s)
		{
			var begin = Begin.Value.Date;
			// For example, End on day 12 becomes day 13 00:00, which is excluded, so a waybill
			// dated day 12 at 23:00 is still listed.
			var end = End.Value.Date.AddDays(1);
			var query = s.Query<Waybill>()
				.Where(x => !x.Hidden && x.DocumentDate >= begin && x.DocumentDate < end);
			var addresses = AddressSelector.GetFilter();
			if (addresses != null)
				query = query.Where(x => x.Address == null || addresses.Contains(x.Address));
			return query.Fetch(x => x.Address)
				.Fetch(x => x.Supplier)
				.OrderByDescending(x => x.DocumentDate)
				.ToList();
		}

		/// <summary>
		/// A manual waybill of the first chosen address: supplier, number and date are asked, then it opens.
		/// </summary>
		public async Task Create()
		{
			if (!CanCreate)
				return;
			// The first chosen address is used, or the first of all addresses when nothing narrows
			// the choice.
			var address = AddressSelector.GetFilter()?.FirstOrDefault() ?? Addresses.FirstOrDefault();
			if (address == null)
				return;
			var waybill = new Waybill {
				Address = address,
				AddressName = address.Name,
				DocumentDate = DateTime.Today,
				IsCreatedByUser = true,
			};
			await ExecuteAsync(new DialogResult(new CreateWaybill(waybill)));
			Update();
			Shell.OpenWaybill(waybill.Id);
		}

		public async Task Delete()
		{
			if (!CanDelete)
				return;
			var waybill = CurrentWaybill.Value;
			if (!Confirm($"Удалить накладную {waybill.DisplayedText}?"))
				return;
			var id = waybill.Id;
			await using (var session = await OpenSessionAsync()) {
				// Reloaded with its lines in a fresh session, not taken from the grid item, which
				// was loaded without them.
				var loaded = await session.Query<Waybill>()
					.FetchMany(x => x.Lines)
					.Where(x => x.Id == id)
					.FirstOrDefault();
				await loaded.Delete(session, Settings.Value);
				await session.Commit();
			}
			NotifyDbChanged(typeof(Waybill));
		}

		public void EnterWaybill()
		{
			if (CurrentWaybill.Value == null)
				return;
			Shell.OpenWaybill(CurrentWaybill.Value.Id);
		}

		public void BarcodeScanned(string barcode) => FindSgtin(barcode).ProcessResult();

		// A scanned marking code lists the waybills that received it.
		public async Task FindSgtin(string barcode)
		{
			var ids = await Query(s => s.Query<SgtinAction>()
				.Where(x => x.Sgtin == barcode && x.TypeDoc == InventoryDocType.Waybill && !x.Hidden)
				.Select(x => x.DocId).Distinct().ToArray());
			if (ids.Length == 0)
				throw new EndUserException($"КИЗ '{barcode}' не найден в накладных");
			Shell.Navigate(new SgtinSearch(ids, barcode));
		}
	}
}
