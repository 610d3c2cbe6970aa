/*
 * Lists write-off documents, filters them and handles their creation, posting and deletion; it
 * also provides a screen for searching write-off lines by product or serial number.
 * SimpleDocFilter holds the date range and status choice and turns them into a query. WriteoffDocs
 * reloads Items whenever the database token, the filter or the address selection changes, and
 * gates its commands through the Can* flags set in OnInitialize. Posting and deleting run in their
 * own sessions and then call Notify so that screens tracking documents or stock reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using Caliburn.Micro;
using NHibernate;
using NHibernate.Linq;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Waybills;
using DrateMex.Net.Client.Views.Inventory;
using Common.Tools;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class SimpleDocFilter : BaseNotify
	{
		public NotifyValue<DateTime> Begin { get; } = new NotifyValue<DateTime>(DateTime.Today.AddDays(-30));
		public NotifyValue<DateTime> End { get; } = new NotifyValue<DateTime>(DateTime.Today);
		public NotifyValue<bool> IsOpenedSelected { get; } = new NotifyValue<bool>(true);
		public NotifyValue<bool> IsClosedSelected { get; } = new NotifyValue<bool>();

		/// <summary>
		/// The property initializer first sets Begin to 30 days back, and this constructor then
		/// replaces it with the requested depth, so new SimpleDocFilter(7) starts a week before
		/// today.
		/// </summary>
		public SimpleDocFilter(int days = 30)
		{
			Begin.Value = DateTime.Today.AddDays(-days);
		}

		public IObservable<object> GetChanges()
		{
			return Begin.Changed().Merge(End.Changed()).Merge(IsOpenedSelected.Changed());
		}

		/// <summary>
		/// Opened documents are returned whatever their date. Closed documents must fall in the
		/// half-open range [Begin, End + 1 day). For example, End = the 10th gives end = the 11th
		/// at 00:00, so documents timed late on the 10th are still included.
		/// </summary>
		public IQueryable<T> Query<T>(IQueryable<T> query) where T : SimpleDoc
		{
			var begin = Begin.Value;
			var end = End.Value.AddDays(1);
			if (IsOpenedSelected) {
				return query.Where(x => x.Status == DocStatus.Opened);
			}
			return query.Where(x => x.Status == DocStatus.Closed && x.Date >= begin && x.Date < end);
		}
	}

	public class WriteoffDocs : SlimScreen
	{
		public SimpleDocFilter Filter { get; } = new SimpleDocFilter(7);

		public WriteoffDocs()
		{
			AddressSelector = new AddressesFilterSaveState(this);
			SelectedItems = new List<WriteoffDoc>();
			DisplayName = "Списание";

			TrackDb(typeof(WriteoffDoc));
			// Each signal from the reload token, the filter or the address selector runs LoadItems
			// on a background query, and the resulting list is pushed into Items.
			DbReloadToken.Merge(Filter.GetChanges())
				.Merge(AddressSelector.GetChanges())
				.SelectMany(_ => RxQuery(LoadItems))
				.Subscribe(Items);
		}

		public NotifyValue<List<WriteoffDoc>> Items { get; set; }
		public NotifyValue<WriteoffDoc> CurrentItem { get; set; }

		public List<WriteoffDoc> SelectedItems { get; set; }

		public NotifyValue<bool> CanCreate { get; set; }
		public NotifyValue<bool> CanDelete { get; set; }
		public NotifyValue<bool> CanOpen { get; set; }
		public NotifyValue<bool> CanPost { get; set; }
		public AddressesFilterSaveState AddressSelector { get; }

		public override Task Load()
		{
			// The selector needs its address source before base.Load runs.
			AddressSelector.SetSource(Addresses);
			return base.Load();
		}

		protected override void OnInitialize()
		{
			base.OnInitialize();

			// Write permission is read once. Delete and Post then require both this permission and
			// an opened current document, while Open only needs a selection.
			var canWrite = Login.HasWritePermission(PermissionItem.WriteoffDoc);
			CanCreate.Value = canWrite;
			CurrentItem.Subscribe(x => {
				CanOpen.Value = x != null;
				CanDelete.Value = x?.Status == DocStatus.Opened && canWrite;
				CanPost.Value = x?.Status == DocStatus.Opened && canWrite;
			});
		}

		public List<WriteoffDoc> LoadItems(IStatelessSession s)
		{
			var query = Filter.Query(s.Query<WriteoffDoc>());
			// A null filter means no address restriction. When a filter is set, documents without
			// an address still pass.
			var addresses = AddressSelector.GetFilter();
			if (addresses != null)
				query = query.Where(x => x.Address == null || addresses.Contains(x.Address));
			return query
				.Where(x => !x.Hidden)
				.Where(x => !x.IsOtherApp || x.Status == DocStatus.Closed)
				.Fetch(x => x.Address)
				.Fetch(x => x.Lines)
				.Fetch(x => x.Reason)
				.OrderByDescending(x => x.Date)
				.ToList();
		}

		public IEnumerable<IResult> Create()
		{
			// Without any address no document can be created, so the command does nothing.
			if (Addresses.Length == 0)
				yield break;

			var doc = new WriteoffDoc(Addresses[0], App, Login);
			yield return new DialogResult(new CreateWriteoffDoc(doc));
			Update();
			Shell.Navigate(new EditWriteoffDoc(doc.Id));
		}

		public async Task Post()
		{
			if (!CanPost)
				return;
			// The id is captured before confirmation so the later sessions reload the same
			// document.
			var id = CurrentItem.Value.Id;
			if (!Confirm($"Провести документ {CurrentItem.Value}?"))
				return;

			WriteoffDoc doc;
			await using (var session = await OpenSessionAsync()) {
				// Address, lines and each line's stock are loaded here because Marking.TryScan and
				// the marked-item check after posting read them.
				doc = await session.Query<WriteoffDoc>()
					.Fetch(x => x.Address)
					.FetchMany(x => x.Lines).ThenFetch(x => x.Stock)
					.Where(x => x.Id == id)
					.FirstOrDefault();
				await session.Commit();
			}
			var newQuantities = await Marking.TryScan(this, doc);
			var SgtinActionsNotReciveHonestSign = false;
			await Session(s => {
				// This check first collects the SGTINs recorded against this document's lines. It
				// then looks for actions on those same SGTINs tied to the source waybill lines
				// that are still New, Ready or Sent. If any are found, the user must explicitly
				// accept posting anyway.
				var DocLinesIds = CurrentItem.Value.Lines.Select(x => x.Id).ToList();
				var DocWaybillLinesIds = CurrentItem.Value.Lines.Select(x => x.WaybillLineId).ToList();
				var DocLinesSgtins = s.Query<SgtinAction>().Where(x => DocLinesIds.Contains(x.DocLineId)).Select(x => x.Sgtin).ToList();
				SgtinActionsNotReciveHonestSign = s.Query<SgtinAction>().Where(x => DocWaybillLinesIds.Contains(x.DocLineId) && DocLinesSgtins.Contains(x.Sgtin))
				.Any(x => x.Status == SgtinActionStatus.New || x.Status == SgtinActionStatus.Ready || x.Status == SgtinActionStatus.Sent);
			});
			if (SgtinActionsNotReciveHonestSign)
			{
				var result = Manager.Question("Одна или несколько приходных накладных с добавленными КИЗ не были отправлена в ЧЗ.\r\nОтправка документа вн.перемещение в ЧЗ завершиться ошибкой - \"Недопустимый переход в товаропроводящей цепочке\".\r\nНеобходимо сначала отправить приходные накладные в ЧЗ и после проводить документ списание.\r\nПровести документ?", MessageBoxButton.OKCancel);
				if (result == MessageBoxResult.Cancel)
				{
					return;
				}
			}

			// The UI stays locked while syncing and posting. The document is reloaded by id inside
			// the posting session instead of reusing the detached copy.
			using (TryLockUI2()) {
				await Sync();
				await Session(s => {
					var @new = s.Load<WriteoffDoc>(id);
					@new.PostWithNewQuantities(s, Login, newQuantities);
				});
				// Any line whose stock KatMark is 2 adds a reminder after posting.
				if (doc.Lines.Any(x => x.Stock.KatMark == 2))
					Manager.Warning("Документ проведен. НЕ забудьте отправить информацию о маркированной позиции через ЭДО!");
				Notify();
			}
		}

		void Notify()
		{
			// Both types are signalled because posting and deleting change stock as well as
			// documents.
			NotifyDbChanged(typeof(WriteoffDoc));
			NotifyDbChanged(typeof(Stock));
		}

		public void Open()
		{
			if (!CanOpen)
				return;
			Shell.Navigate(new EditWriteoffDoc(CurrentItem.Value.Id));
		}

		public void OpenOperationReport()
		{
			Shell.Navigate(new ActionLog(Contract.LogDocType.WriteoffDoc));
		}

		public async Task Delete()
		{
			if (!CanDelete)
				return;

			// With nothing multi-selected, the current item is added to SelectedItems and treated
			// as the selection.
			if (!SelectedItems.Any())
				SelectedItems.Add(CurrentItem.Value);

			var multiple = SelectedItems.Count() > 1;

			if (!Confirm(multiple
				? "Удалить выбранные документы?"
				: "Удалить выбранный документ?"))
				return;

			// Posted documents are only reported, and only unposted ids are deleted.
			if (SelectedItems.Any(x => !x.IsNotPosted))
				Manager.Warning("Обнаружены проведенные документы, они удалены не будут!");

			var deleteDocIds = SelectedItems.Where(x => x.IsNotPosted).Select(x => x.Id).ToArray();

			await using (var s = await OpenSessionAsync()) {
				// Lines, their stock and its unpacking source are loaded together for every
				// document. Each Delete then runs in the same session, and one Commit covers them
				// all.
				var list = await s.Query<WriteoffDoc>()
					.FetchMany(x => x.Lines).ThenFetch(x => x.Stock).ThenFetch(x => x.UnpackingSource)
					.Where(x => deleteDocIds.Contains(x.Id))
					.ToList();
				foreach (var doc in list) {
					await doc.Delete(Config, s);
				}
				await s.Commit();
			}
			Notify();
		}

		public void EnterItem()
		{
			Open();
		}

		public void SearchLine()
		{
			// The end date is advanced one day, giving the search screen the same exclusive upper
			// bound that Filter.Query uses.
			Shell.Navigate(new WriteoffLineSearch(Filter.Begin.Value, Filter.End.Value.AddDays(1)));
		}
	}

	public class WriteoffLineSearch : SlimScreen
	{
		DateTime begin;
		DateTime end;

		public WriteoffLineSearch(DateTime begin, DateTime end)
		{
			DisplayName = "Поиск товара в документах списания";
			this.begin = begin;
			this.end = end;
			SearchBehavior = new Parts.SearchBehavior(this, 3);
			// Entering a line is enabled only while a line is selected.
			CurrentLine.Select(x => x != null).Subscribe(CanEnterLine);
		}

		public Parts.SearchBehavior SearchBehavior { get; set; }
		public NotifyValue<WriteoffLine> CurrentLine { get; set; }
		public NotifyValue<bool> CanEnterLine { get; set; }
		public NotifyValue<List<WriteoffLine>> Lines { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();

			// Every change of the active term reruns the query within [begin, end), excluding
			// hidden documents. An empty term lists all lines in the range; otherwise a line
			// matches when the term appears in its serial number or product. Results are ordered
			// by product, with document and address fetched.
			SearchBehavior.ActiveSearchTerm
				.SelectMany(v => RxQuery(IsAsyncOperationInProgress, s => {
						var query = s.Query<WriteoffLine>()
							.Where(l => l.Doc.Date >= begin && l.Doc.Date < end
								&& !l.Doc.Hidden);
						var term = SearchBehavior.ActiveSearchTerm.Value;
						if (!String.IsNullOrEmpty(term)) {
							query = query.Where(m =>
								m.SerialNumber.Contains(term)
								|| m.Product.Contains(term));
						}
						return query.OrderBy(l => l.Product).Fetch(l => l.Doc)
							.ThenFetch(x => x.Address)
							.ToList();
					}, SlimScreen.ErrorHanding.None))
				.Subscribe(Lines);
		}

		public void EnterLine()
		{
			if (CurrentLine.Value == null)
				return;
			// Opens the line's parent document rather than the line itself.
			Shell.OpenDoc(CurrentLine.Value.Doc.Id, Contract.InventoryDocType.WriteoffDoc);
		}
	}
}
