/*
 * Lists unpacking documents and reloads them whenever the tracked database reports a document
 * change, the period moves or a status filter is switched on. The selected document can be opened
 * for editing, posted or deleted. CanDelete and CanPost follow the current item and are true only
 * for a document still not posted. Posting and deleting each load the document with its lines and
 * their source stock lots in one session, act on it and commit. AfterEdit then refreshes this list
 * and signals a change of both documents and stock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// The unpacking documents the cash box makes: list by status and period, open, post or delete the open ones.
	/// </summary>
	public class UnpackingDocs : SlimScreen
	{
		public UnpackingDocs()
		{
			DisplayName = "Распаковка";
			// The default period is the last 30 days up to today, and the not-posted filter starts
			// on, so open documents are listed first.
			Begin.Value = DateTime.Today.AddDays(-30);
			End.Value = DateTime.Today;
			IsNotPosted.Value = true;

			TrackDb(typeof(UnpackingDoc));
			// A status radio button raises two changes (one off, one on); only the one turning on reloads.
			DbReloadToken.Merge(Begin.Changed()).Merge(End.Changed())
				.Merge(IsAll.Where(x => x).Select(x => (object)x))
				.Merge(IsNotPosted.Where(x => x).Select(x => (object)x))
				.Merge(IsPosted.Where(x => x).Select(x => (object)x))
				.SelectMany(_ => RxQuery(LoadItems))
				.Subscribe(Items, CloseCancellation.Token);
		}

		public NotifyValue<List<UnpackingDoc>> Items { get; set; }
		public NotifyValue<UnpackingDoc> CurrentItem { get; set; }
		public NotifyValue<DateTime> Begin { get; set; }
		public NotifyValue<DateTime> End { get; set; }
		public NotifyValue<bool> IsAll { get; set; }
		public NotifyValue<bool> IsNotPosted { get; set; }
		public NotifyValue<bool> IsPosted { get; set; }
		public NotifyValue<bool> CanDelete { get; set; }
		public NotifyValue<bool> CanPost { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();
			CurrentItem.Subscribe(x => {
				CanDelete.Value = x?.IsNotPosted == true;
				CanPost.Value = x?.IsNotPosted == true;
			});
		}

		// Open documents show whatever their date; posted ones only within the period, End inclusive.
		public List<UnpackingDoc> LoadItems(IStatelessSession s)
		{
			var begin = Begin.Value.Date;
			// For example, End on March 5 gives an end of March 6 00:00, so a document at any time
			// on March 5 still passes the "< end" test.
			var end = End.Value.Date.AddDays(1);
			var query = s.Query<UnpackingDoc>().Where(x => !x.Hidden);
			if (IsNotPosted.Value)
				query = query.Where(x => x.Status == DocStatus.Opened);
			else if (IsPosted.Value)
				query = query.Where(x => x.Status == DocStatus.Closed && x.Date >= begin && x.Date < end);
			else
				query = query.Where(x => x.Status == DocStatus.Opened || x.Date >= begin && x.Date < end);
			return query.Fetch(x => x.Address)
				.OrderByDescending(x => x.Date)
				.ToList();
		}

		public void EnterItem()
		{
			if (CurrentItem.Value == null)
				return;
			Shell.Navigate(new EditUnpackingDoc(CurrentItem.Value.Id));
		}

		public async Task Delete()
		{
			if (!CanDelete || !Confirm($"Удалить документ {CurrentItem.Value}?"))
				return;
			var id = CurrentItem.Value.Id;
			await using (var s = await OpenSessionAsync()) {
				// The document is loaded with its lines and their source lots in the same session
				// that is committed below.
				var doc = await s.Query<UnpackingDoc>()
					.FetchMany(x => x.Lines).ThenFetch(x => x.SrcStock)
					.Where(x => x.Id == id)
					.FirstOrDefault();
				await doc.Delete(Config, s);
				// The changes made by Delete are written only by this Commit.
				await s.Commit();
			}
			AfterEdit();
		}

		public async Task Post()
		{
			if (!CanPost || !Confirm($"Провести документ {CurrentItem.Value}?"))
				return;
			var id = CurrentItem.Value.Id;
			// The UI lock covers the load, the post, the commit and the refresh in AfterEdit.
			using (TryLockUI2()) {
				await using (var s = await OpenSessionAsync()) {
					var doc = await s.Query<UnpackingDoc>()
						.FetchMany(x => x.Lines).ThenFetch(x => x.SrcStock)
						.Where(x => x.Id == id)
						.FirstOrDefault();
					await doc.Post(s);
					await s.Commit();
				}
				AfterEdit();
			}
		}

		private void AfterEdit()
		{
			// Update reloads this screen's list. The stock notice lets screens that track Stock
			// reload as well.
			Update();
			NotifyDbChanged(typeof(UnpackingDoc));
			NotifyDbChanged(typeof(Stock));
		}

		// End is inclusive, the search takes an exclusive upper bound.
		public void SearchLine()
		{
			Shell.Navigate(new UnpackingLineSearch(Begin.Value.Date, End.Value.Date.AddDays(1)));
		}

		public void OpenOperationReport()
		{
			Shell.Navigate(new ActionLog(LogDocType.Unpacking));
		}
	}
}
