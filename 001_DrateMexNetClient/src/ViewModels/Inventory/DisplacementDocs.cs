/*
 * Lists the internal move documents and runs create, open, delete and post on them. LoadItems
 * re-reads the list whenever the database reload token fires or the period or address filter
 * changes, and each result is pushed into Items. The current item drives CanOpen, CanDelete and
 * CanPost. Create builds a document from the first address, lets the user complete it in a dialog,
 * saves it and opens its editor. Delete and Post act on the ticked documents or the current one,
 * and then AfterEdit clears the ticks, calls Update and signals changes to documents and stock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Common.Tools;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Parts;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	// The moves between own addresses, sent from or received by the selected addresses: documents
	// still in reserve whatever their date, the others of the period.
	public class DisplacementDocs : SlimScreen
	{
		public DisplacementDocs()
		{
			DisplayName = "Внутренние перемещения";
			AddressSelector = new AddressesFilterSaveState(this);
			// The default period is the last 30 days up to today.
			Begin.Value = DateTime.Today.AddDays(-30);
			End.Value = DateTime.Today;
			SelectedItems = new List<DisplacementDoc>();
			TrackDb(typeof(DisplacementDoc));
			DbReloadToken.Merge(Begin.Changed()).Merge(End.Changed())
				.Merge(AddressSelector.GetChanges())
				.SelectMany(_ => RxQuery(LoadItems))
				.Subscribe(Items);
			CurrentItem.Subscribe(x => {
				// Permission is read again on every change of the current item; a null Login gives
				// false.
				var canWrite = Login?.HasWritePermission(PermissionItem.DisplacementDoc) ?? false;
				CanOpen.Value = x != null;
				// CanPost copies CanDelete, so both need an unposted, writable document and write
				// permission.
				CanDelete.Value = x?.IsNotPosted == true && !x.IsReadOnly && canWrite;
				CanPost.Value = CanDelete.Value;
			});
		}

		public NotifyValue<DateTime> Begin { get; set; }
		public NotifyValue<DateTime> End { get; set; }
		public NotifyValue<List<DisplacementDoc>> Items { get; set; }
		public NotifyValue<DisplacementDoc> CurrentItem { get; set; }
		public List<DisplacementDoc> SelectedItems { get; set; }
		public NotifyValue<bool> CanOpen { get; set; }
		public NotifyValue<bool> CanDelete { get; set; }
		public NotifyValue<bool> CanPost { get; set; }
		public AddressesFilterSaveState AddressSelector { get; }

		public override Task Load()
		{
			AddressSelector.SetSource(Addresses);
			return base.Load();
		}

		public List<DisplacementDoc> LoadItems(IStatelessSession s)
		{
			var begin = Begin.Value;
			// One day is added so the End day counts whole: a document at 18:00 on the End day
			// still passes the "< end" test.
			var end = End.Value.AddDays(1);
			var query = s.Query<DisplacementDoc>()
				.Where(x => !x.Hidden && (x.Status == DisplacementDocStatus.New || (x.Date >= begin && x.Date < end)));
			var addresses = AddressSelector.GetFilter();
			// A null filter means no address restriction; otherwise a document matches if either
			// its sender or its receiver is selected.
			if (addresses != null)
				query = query.Where(x => addresses.Contains(x.Address) || addresses.Contains(x.DstAddress));
			return query.Fetch(x => x.Address)
				.Fetch(x => x.DstAddress)
				.OrderByDescending(x => x.Date)
				.ToList();
		}

		public async Task Create()
		{
			if (Addresses.Length == 0 || !Login.HasWritePermission(PermissionItem.DisplacementDoc))
				return;
			var doc = new DisplacementDoc {
				Address = Addresses[0],
				SrcAddressId = Addresses[0].Id,
				SrcAddressName = Addresses[0].Name,
				Date = SystemTime2.Now(),
				AccountingDate = SystemTime2.Today(),
			};
			var dialog = new CreateDisplacementDoc(doc);
			await Dialog(dialog);
			if (dialog.WasCancelled)
				return;
			// The source fields are copied again because the dialog may have changed Address; with
			// no target, DstAddressName stays null.
			doc.SrcAddressId = doc.Address.Id;
			doc.SrcAddressName = doc.Address.Name;
			doc.DstAddressName = doc.DstAddress?.Name;
			await Session(s => {
				doc.Create(s, App, Login);
				s.Save(doc);
			});
			NotifyDbChanged(typeof(DisplacementDoc));
			// The Id used here is the one the document has after it is saved in the session above.
			Shell.Navigate(new EditDisplacementDoc(doc.Id));
		}

		public void Open()
		{
			// CanOpen is true only with a current item, so CurrentItem.Value is not null here.
			if (CanOpen)
				Shell.Navigate(new EditDisplacementDoc(CurrentItem.Value.Id));
		}

		public void EnterItem()
		{
			Open();
		}

		// The ticked documents, else the current one.
		private Guid[] Selected(bool notPosted)
		{
			var docs = SelectedItems.Count > 0 ? SelectedItems : new List<DisplacementDoc> { CurrentItem.Value };
			// A null current item, posted documents and read-only documents are dropped, so the
			// array can be empty.
			return docs.Where(x => x != null && x.IsNotPosted == notPosted && !x.IsReadOnly).Select(x => x.Id).ToArray();
		}

		public async Task Delete()
		{
			// CanDelete reflects only the current item; the ticked documents are filtered again by
			// Selected.
			if (!CanDelete || !Confirm("Удалить выбранные документы?"))
				return;
			var ids = Selected(true);
			await using (var s = await OpenSessionAsync()) {
				// FetchMany joins the lines, which can repeat a document once per line, hence the
				// Distinct below.
				var docs = await s.Query<DisplacementDoc>()
					.FetchMany(x => x.Lines)
					.ThenFetch(x => x.SrcStock)
					.Where(x => ids.Contains(x.Id))
					.ToList();
				foreach (var doc in docs.Distinct())
					await doc.Delete(Config, s);
				// A single commit follows all the deletions.
				await s.Commit();
			}
			AfterEdit();
		}

		public async Task Post()
		{
			if (!CanPost || !Confirm("Провести выбранные документы?"))
				return;
			// Posting works on the documents already loaded in Items, and Selected is computed
			// again for each item.
			var docs = Items.Value.Where(x => Selected(true).Contains(x.Id)).ToArray();
			using (TryLockUI2()) {
				foreach (var doc in docs)
					await Waybills.Marking.TryScan(this, doc);
				await DisplacementDoc.Post(docs, Config, Login, GQLClient);
			}
			AfterEdit();
		}

		private void AfterEdit()
		{
			// The ticks are cleared because the ticked documents may now be gone or posted.
			SelectedItems.Clear();
			Update();
			NotifyDbChanged(typeof(DisplacementDoc));
			NotifyDbChanged(typeof(Stock));
		}
	}
}
