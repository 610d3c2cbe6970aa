/*
 * Lists inventory documents and reloads them whenever the database reload token, the document
 * filter or the address selector changes: each change runs Update in a query and replaces Items
 * with the result. OnInitialize sets the Can* flags from write permission and from the current
 * item's status and owner. Open and Delete check those flags before doing anything. Delete removes
 * only unposted selected documents in one session, together with stock rows those documents
 * created that are still empty. It logs each deletion, commits, then refreshes the list and
 * signals changes for Inventory2Doc and Stock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Log;
using DrateMex.Net.Client.Models.Print;
using NHibernate.Linq;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class InventoryDocs2 : SlimScreen, IPrintable
	{
		public ReactiveUI.ReactiveCollection<Inventory2Doc> Items { get; } 
			= new ReactiveUI.ReactiveCollection<Inventory2Doc>();

		public SimpleDocFilter Filter { get; } = new SimpleDocFilter(30);

		public InventoryDocs2()
		{
			AddressSelector = new AddressesFilterSaveState(this);
			SelectedItems = new ReactiveCollection<Inventory2Doc>();
			DisplayName = "Инвентаризация";
			TrackDb(typeof(Inventory2Doc));
			// A change on any of the three streams starts a fresh Update query whose list resets
			// Items; the subscription ends when CloseCancellation's token is cancelled.
			DbReloadToken.Merge(Filter.GetChanges()).Merge(AddressSelector.GetChanges())
				.SelectMany(_ => RxQuery(Update))
				.Subscribe(x => Items.Reset(x), CloseCancellation.Token);
		}

		public ReactiveCollection<Inventory2Doc> SelectedItems { get; set; }
		public NotifyValue<Inventory2Doc> CurrentItem { get; set; }
		public NotifyValue<bool> CanCreate { get; set; }
		public NotifyValue<bool> CanDelete { get; set; }
		public NotifyValue<bool> CanOpen { get; set; }
		public NotifyValue<bool> CanPost { get; set; }

		public AddressesFilterSaveState AddressSelector { get; }

		public override Task Load()
		{
			// The selector needs its address source before the base load runs.
			AddressSelector.SetSource(Addresses);
			return base.Load();
		}

		protected override void OnInitialize()
		{
			base.OnInitialize();
			// Permission is read once here and captured by the subscription below.
			var canWrite = Login.HasWritePermission(PermissionItem.InventoryDoc2);
			CanCreate.Value = canWrite;
			CurrentItem.Subscribe(x => {
				CanOpen.Value = x != null;
				// Delete and post need an opened document, write permission and a UserId equal to
				// App.Id; for a null item x?.Status is null, so both flags come out false.
				CanDelete.Value = x?.Status == DocStatus.Opened
					&& canWrite
					&& x.UserId == App.Id;
				CanPost.Value = x?.Status == DocStatus.Opened
					&& canWrite
					&& x.UserId == App.Id;
			});
		}

		public IList<Inventory2Doc> Update(NHibernate.IStatelessSession session)
		{
			var query = Filter.Query<Inventory2Doc>(session.Query<Inventory2Doc>());

			// A null filter means no address restriction is applied.
			var addresses = AddressSelector.GetFilter();
			if (addresses != null) {
				query = query.Where(x => addresses.Contains(x.Address));
			}

			// Hidden documents are excluded, Address is fetched eagerly, and the newest documents
			// come first.
			return query.Where(x => !x.Hidden)
				.Fetch(x => x.Address)
				.OrderByDescending(x => x.Date)
				.ToList();
		}

		public async Task Create()
		{
			if (Addresses.Length == 0)
				return;
			// The first address is the default for a new document, which is why an empty address
			// list returns early.
			var doc = new Inventory2Doc(Addresses[0], App, Login);
			await Dialog(new CreateInventoryDoc2(doc));
			Shell.Navigate(new EditInventoryDoc2(doc.Id));
		}

		public void Open()
		{
			if (!CanOpen)
				return;
			// A document opened by another instance still opens; the user only gets a warning.
			if (CurrentItem.Value.Status == DocStatus.Opened && CurrentItem.Value.UserId != App.Id) {
				Manager.Warning($"Документ редактируется в другой копии {CurrentItem.Value.UserId}, поэтому изменению не подлежит");
			}
			Shell.Navigate(new EditInventoryDoc2(CurrentItem.Value.Id));
		}

		public void OpenOperationReport()
		{
			Shell.Navigate(new ActionLog(LogDocType.Inventory));
		}

		public async Task Delete()
		{
			if (!CanDelete)
				return;
			if (!CurrentItem.HasValue)
				return;

			// With nothing selected, the current item becomes the selection, so one path handles
			// single and multiple deletes.
			if (!SelectedItems.Any())
				SelectedItems.Add(CurrentItem.Value);

			var message = SelectedItems.Count() > 1
				? "Удалить выбранные документы?"
				: "Удалить выбранный документ?";
			if (!Confirm(message))
				return;
			// Posted documents stay in the selection but are left out of deleteDocsIds.
			if (SelectedItems.Any(x => !x.IsNotPosted))
				Manager.Warning("Обнаружены проведенные документы, они удалены не будут!");

			var deleteDocsIds = SelectedItems.Where(x => x.IsNotPosted)
				.Select(x => x.Id).ToArray();

			await using (var sessionAsync = await OpenSessionAsync()) {
				var deleteDocs = await sessionAsync.Query<Inventory2Doc>()
					.FetchMany(x => x.Lines)
						.ThenFetch(x => x.Stock)
					.Where(x => deleteDocsIds.Contains(x.Id))
					.ToList();
				foreach(var doc in deleteDocs) { 
					foreach(var line in doc.Lines) {
						// A stock row is removed only when the line created it and it holds no
						// quantity and no reservation.
						if (line.StockIsNew && line.Stock != null
							&& line.Stock.Quantity == 0 && line.Stock.ReservedQuantity == 0) {
							await sessionAsync.Delete(line.Stock);
						}
					}
					// The log entry is saved before the document is deleted, and everything is
					// committed together below.
					await sessionAsync.Save(new ClientDocumentLog(doc, Contract.DocumentLogAction.Deleted));
					await doc.Delete(sessionAsync, App);
				}
				await sessionAsync.Commit();
			}
			// Clearing the selection keeps these documents from carrying into the next delete.
			SelectedItems.Clear();
			UpdateData();
		}

		private void UpdateData()
		{
			Update();
			NotifyDbChanged(typeof(Inventory2Doc));
			NotifyDbChanged(typeof(Stock));
		}

		public void EnterItem()
		{
			Open();
		}
	}
}
