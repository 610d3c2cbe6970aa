/*
 * Keeps a local store of incoming marking notices in step with the marking system and drives the
 * tab that works on them. Refresh downloads only what the store lacks for the period and the
 * selected addresses, then LoadDownloads fills Downloads from the store through the filters.
 * Process and ReturnDoc write their results to the stored notice and reload the list the same way.
 * Download and the list both use Period and the receiver ids taken from the waybill settings of
 * the selected addresses, so a notice is listed only while its receiver id is set for a selected
 * address. Each operation raises the parent's busy counter and lowers it in finally, and the
 * button flags are recomputed from that counter and the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.HonestSign.Json;
using DrateMex.Net.Client.Models.Inventory;
using Caliburn.Micro;
using Common.Tools;
using DynamicData.Binding;
using log4net;
using Address = DrateMex.Net.Client.Models.Address;
using DocumentType = DrateMex.Net.Client.Models.HonestSign.Xml.DocumentType;
using HsDocument = DrateMex.Net.Client.Models.HonestSign.Xml.Document;

namespace DrateMex.Net.Client.ViewModels.Waybills.UploadMarking
{
	/// <summary>
	/// The "Incoming" tab: the notices the marking system addresses to the selected addresses
	/// (601 shipment to us, 605 the sender's recall, 607 acceptance by the counterparty) are
	/// downloaded and kept as MarkingDocument with their codes (box contents expanded). Process
	/// matches a 601 to its waybill (supplier number and date) and creates the forward-acceptance
	/// codes that scanning then confirms and 701 sends; a 607 confirms our sent codes. ReturnDoc
	/// answers a 605 with a supplier return of its codes.
	/// </summary>
	public class UploadMarkingIncome : ViewAware
	{
		/// <summary>
		/// The statuses offered in the processed filter; a stored notice whose Processed is not in
		/// this list never reaches the list, because LoadDownloads keeps only the selected ones.
		/// </summary>
		private static readonly DocumentProcesses[] IncomeProcesses = {
			DocumentProcesses.Received, DocumentProcesses.Procceed, DocumentProcesses.PartitalProcceed,
			DocumentProcesses.NotProcceed, DocumentProcesses.Error, DocumentProcesses.ReturnDoc
		};

		/// <summary>
		/// Set once a Refresh gets past the InactiveButton check; until then each activation of the
		/// tab starts a Refresh, and after that only an explicit Refresh reloads.
		/// </summary>
		private bool loadOnce;

		public UploadMarkingIncome(UploadMarking parent)
		{
			// The NotifyValue properties below have no initializers, and the next lines read them,
			// so this call has to come first.
			this.InitFields();
			Parent = parent;
			Log = parent.GetLogger();
			// The three-day default is the same fallback Period uses when Begin is empty.
			Begin.Value = DateTime.Today.AddDays(-3);
			End.Value = DateTime.Today;
			Parent.SessionValue(Begin, "UploadMarkingBeginIncome");
			Parent.SessionValue(End, "UploadMarkingEndIncome");
			// Every status and type starts selected, so the first list is not narrowed by these
			// filters.
			FilterProcessedStatus.Value = IncomeProcesses
				.Select(x => new Selectable<ValueDescription>(new ValueDescription(x.GetDescription(), x)) { IsSelected = true })
				.ToList();
			FilterDocumentStatus.Value = MarkingDocument.IncomeDocumentTypes
				.Select(x => new Selectable<ValueDescription>(new ValueDescription(x.GetDescription(), x)) { IsSelected = true })
				.ToList();

			// Recomputes on each selection change and on each change of the busy counter,
			// re-reading the current selection. For example, a 605 not yet returned enables only
			// ReturnDoc. Any other notice enables Process unless it is already Procceed, so
			// PartitalProcceed and NotProcceed notices can be processed again.
			CurrentDownload.Merge(Parent.IsAsyncOperationInProgress.Select(_ => CurrentDownload.Value))
				.Subscribe(x => {
					var free = !Parent.IsAsyncOperationInProgress.Value && !InactiveButton.Value;
					CanProcess.Value = free && x != null && x.DocumentType != DocumentType._605_NotifyRefusalSender
						&& x.Processed != DocumentProcesses.Procceed;
					CanReturnDoc.Value = free && x != null && x.DocumentType == DocumentType._605_NotifyRefusalSender
						&& x.Processed != DocumentProcesses.ReturnDoc;
				});
			// ShowDocument re-checks the selection after its request, so a slow answer for an
			// earlier notice cannot replace the view of the current one.
			CurrentDownload.ObserveOn(Parent.UiScheduler).Subscribe(x => Util.LogResult(ShowDocument(x)));
			IsActive.Changed()
				.ObserveOn(Parent.UiScheduler)
				.CatchSubscribe(async _ => {
					// Only the first activation loads on its own.
					if (!loadOnce && IsActive.Value)
						await Refresh();
				});
		}

		protected ILog Log;
		protected UploadMarking Parent { get; }
		/// <summary>
		/// Without a cancellation source on the parent, the requests run with
		/// CancellationToken.None and cannot be cancelled.
		/// </summary>
		private CancellationToken Token => Parent.AsyncOperationCancellationTokenSource?.Token ?? CancellationToken.None;

		public NotifyValue<bool> IsActive { get; set; }
		public NotifyValue<bool> InactiveButton { get; set; }
		public NotifyValue<DateTime?> Begin { get; set; }
		public NotifyValue<DateTime?> End { get; set; }
		public NotifyValue<List<Selectable<ValueDescription>>> FilterProcessedStatus { get; set; }
		public NotifyValue<List<Selectable<ValueDescription>>> FilterDocumentStatus { get; set; }
		public ObservableCollectionExtended<MarkingDocument> Downloads { get; } = new ObservableCollectionExtended<MarkingDocument>();
		public NotifyValue<MarkingDocument> CurrentDownload { get; set; }
		// The selected notice as the marking system shows it.
		public NotifyValue<ViewAware> View { get; set; }
		public NotifyValue<bool> CanProcess { get; set; }
		public NotifyValue<bool> CanReturnDoc { get; set; }

		/// <summary>
		/// Downloads the new notices of the period, then lists the stored ones.
		/// </summary>
		public async Task Refresh()
		{
			if (InactiveButton.Value)
				return;
			loadOnce = true;
			Parent.WaitDialog.Text = "Получение входящих документов из ИС Честный знак";
			Parent.WaitDialog.Description = null;
			Parent.IsAsyncOperationInProgress.Level++;
			try {
				// The last-success setting is written only after Download finishes without an
				// exception. A failure is logged instead of rethrown, and LoadDownloads below
				// still runs, so the stored notices are listed even when the system cannot be
				// reached.
				await Download();
				await Parent.UpdateLocalSettings(nameof(LocalSettings.HsLastDownloadSuccess), SystemTime2.Now());
			}
			catch (Exception e) {
				await Parent.LogException(e, false);
			}
			finally {
				Parent.IsAsyncOperationInProgress.Level--;
			}
			await LoadDownloads();
		}

		private (DateTime begin, DateTime end) Period()
		{
			var begin = Begin.Value ?? DateTime.Today.AddDays(-3);
			// End becomes exclusive the next midnight. For example, Begin on day 10 at 14:00 and
			// End on day 12 give day 10 00:00 up to day 13 00:00.
			var end = (End.Value ?? DateTime.Today).AddDays(1);
			return (begin.Date, end.Date);
		}

		// Our marking-system ids by address, of the selected addresses.
		private Dictionary<string, Address> OwnIds()
		{
			// With nothing selected the result is empty and Download queries nothing. When several
			// settings carry the same id, the first selected address found for it wins.
			var addresses = Parent.Addresses2.Value?.Where(x => x.IsSelected).Select(x => x.Item).ToArray() ?? new Address[0];
			return Parent.Settings.Value.Waybills
				.Where(x => x.BelongsToAddress != null && !string.IsNullOrEmpty(x.HonestSignId))
				.Select(x => (id: x.HonestSignId, address: addresses.FirstOrDefault(a => a.Id == x.BelongsToAddress.Id)))
				.Where(x => x.address != null)
				.GroupBy(x => x.id)
				.ToDictionary(x => x.Key, x => x.First().address);
		}

		private async Task Download()
		{
			var own = OwnIds();
			var (begin, end) = Period();
			var filter = new DocumentFilter {
				StartDate = begin.ToString("yyyy-MM-dd HH:mm:ss"),
				EndDate = end.AddSeconds(-1).ToString("yyyy-MM-dd HH:mm:ss")
			};
			// Addresses that share a connection object are queried once.
			var connects = own.Values.Select(x => Parent.GetConnect(x)).Where(x => x != null).Distinct().ToArray();
			foreach (var connect in connects) {
				var docs = (await connect.GetDocuments<IncomeDocument>(100, filter, Token))
					.Where(x => MarkingDocument.IncomeDocumentTypes.Contains(x.DocType) && x.Receiver != null && own.ContainsKey(x.Receiver))
					.ToArray();
				// A notice already stored is never downloaded again, so its Processed state and
				// comment survive later refreshes.
				var ids = docs.Select(x => x.Id).ToArray();
				List<Guid> known;
				await using (var session = await Parent.Env.SessionAsync(Token))
					known = await session.Query<MarkingDocument>().Where(x => ids.Contains(x.Id)).Select(x => x.Id).ToList();

				var number = 0;
				// Each new notice is saved and committed on its own. A failure or cancellation
				// midway keeps the ones already saved, and the next Refresh resumes with the rest.
				foreach (var doc in docs.Where(x => !known.Contains(x.Id))) {
					Token.ThrowIfCancellationRequested();
					// For example, 10 listed and 3 already known show "1 of 7" through "7 of 7".
					Parent.WaitDialog.Description = $"Загрузка документа {++number} из {docs.Length - known.Count}";
					var markingDocument = await Create(connect, doc, own[doc.Receiver]);
					await using (var session = await Parent.Env.SessionAsync(Token)) {
						await markingDocument.Save(session);
						await session.Commit();
					}
				}
			}
		}

		private async Task<MarkingDocument> Create(IHsClient connect, IncomeDocument income, Address address)
		{
			var xml = await connect.GetDocument<HsDocument>(income.Id, token: Token);
			var doc = new MarkingDocument(income.Id) {
				Address = address,
				DocumentType = income.DocType,
				DocumentStatus = income.Status ?? default(DocumentStatus),
				ReceiveDate = income.Date,
				Date = income.Date,
				ReceiverId = income.Receiver,
				Processed = DocumentProcesses.Received
			};
			var codes = new List<string>();
			var boxes = new List<string>();
			// A missing document or an unknown body is still stored, marked Error, so it is not
			// downloaded again on the next Refresh.
			switch (xml?.Body) {
				case Models.HonestSign.Xml._601_MoveOrderNotification body601:
					doc.Number = body601.DocumentNumber;
					doc.Date = body601.DocumentDate;
					doc.SenderId = body601.SubjectId;
					codes.AddRange(body601.Orders?.Items?.Where(x => x.SgtinId != null).Select(x => x.SgtinId) ?? new string[0]);
					boxes.AddRange(body601.Orders?.Items?.Where(x => x.SsccDetail != null).Select(x => x.SsccDetail.Sscc) ?? new string[0]);
					break;
				case Models.HonestSign.Xml._605_RefusalSenderNotification body605:
					doc.SenderId = body605.SubjectId;
					doc.Comment = body605.Reason;
					codes.AddRange(body605.Orders?.Items?.OfType<Models.HonestSign.Xml.SgtinValue>().Select(x => x.Value) ?? new string[0]);
					boxes.AddRange(body605.Orders?.Items?.OfType<Models.HonestSign.Xml.SsccValue>().Select(x => x.Value) ?? new string[0]);
					break;
				case Models.HonestSign.Xml._607_AcceptNotification body607:
					doc.SenderId = body607.SubjectId;
					codes.AddRange(body607.Orders?.Items?.OfType<Models.HonestSign.Xml.SgtinValue>().Select(x => x.Value) ?? new string[0]);
					boxes.AddRange(body607.Orders?.Items?.OfType<Models.HonestSign.Xml.SsccValue>().Select(x => x.Value) ?? new string[0]);
					break;
				default:
					doc.Processed = DocumentProcesses.Error;
					doc.Comment = "Документ не удалось разобрать";
					break;
			}
			if (!string.IsNullOrEmpty(doc.SenderId))
				doc.Sender = await connect.GetSubject(doc.SenderId) ?? "Информация не найдена в ИС Честный знак";
			// When the system knows no name for the receiver, the name of our address is used.
			doc.Receiver = await connect.GetSubject(doc.ReceiverId) ?? address?.Name;
			foreach (var code in codes.Distinct())
				doc.Sgtins.Add(new MarkingDocumentSgtin(doc, code));
			// A box is kept as the codes it holds.
			foreach (var sscc in boxes.Where(x => !string.IsNullOrEmpty(x)).Distinct()) {
				// Each distinct box costs one more request to the system, and the notice keeps the
				// returned codes in place of the box.
				var content = await connect.GetSscc(sscc);
				content.Each(x => doc.Sgtins.Add(new MarkingDocumentSgtin(doc, x)));
				doc.SsccSgtinsCount = content.Length;
			}
			return doc;
		}

		private async Task LoadDownloads()
		{
			var (begin, end) = Period();
			// The receiver ids come from the same waybill settings OwnIds uses, but are limited
			// only to addresses that are selected and have an id.
			var addressIds = Parent.Addresses2.Value?.Where(x => x.IsSelected).Select(x => x.Item.Id).ToArray() ?? new uint[0];
			var processes = FilterProcessedStatus.Value.Where(x => x.IsSelected).Select(x => (DocumentProcesses)x.Item.Value).ToArray();
			var types = FilterDocumentStatus.Value.Where(x => x.IsSelected).Select(x => (DocumentType)x.Item.Value).ToArray();
			var own = Parent.Settings.Value.Waybills
				.Where(x => x.BelongsToAddress != null && addressIds.Contains(x.BelongsToAddress.Id) && !string.IsNullOrEmpty(x.HonestSignId))
				.Select(x => x.HonestSignId)
				.ToArray();
			Parent.IsAsyncOperationInProgress.Level++;
			try {
				await using (var session = await Parent.Env.SessionAsync(Token)) {
					// The period, receiver, status and type filters all run in the query; only the
					// linked waybill is fetched, not the codes.
					var docs = await MarkingDocument.GetIncomeDocuments(session)
						.Where(x => x.ReceiveDate >= begin && x.ReceiveDate < end
							&& own.Contains(x.ReceiverId)
							&& processes.Contains(x.Processed)
							&& types.Contains(x.DocumentType))
						.Fetch(x => x.Waybill)
						.ToList();
					Downloads.Load(docs.OrderByDescending(x => x.ReceiveDate));
					// Selecting the newest notice triggers its view and the recomputation of the
					// button flags.
					CurrentDownload.Value = Downloads.FirstOrDefault();
					await session.Commit();
				}
			}
			catch (Exception e) {
				Parent.Warning.ShowInfoMessage("Не удалось обновить список входящих документов");
				Log.Error("Ошибка при обновлении списка входящих документов", e);
			}
			finally {
				Parent.IsAsyncOperationInProgress.Level--;
			}
		}

		private async Task ShowDocument(MarkingDocument doc)
		{
			// Cleared first, so the previous notice is not shown while the new one loads or when
			// it has no connection.
			View.Value = null;
			if (doc == null)
				return;
			var connect = Parent.GetConnect(doc.Address);
			if (connect == null)
				return;
			try {
				var xml = await connect.GetDocument<HsDocument>(doc.Id, token: Token);
				if (CurrentDownload.Value == doc)
					View.Value = xml?.Body?.CreateViewModel(connect);
			}
			catch (Exception e) {
				Log.Error($"Ошибка при получении документа {doc.Id}", e);
			}
		}

		/// <summary>
		/// 601: finds the waybill (same supplier number and date at the receiving address) and
		/// creates the forward-acceptance code of each listed code on the waybill line of its GTIN.
		/// 607: confirms our sent codes it lists.
		/// </summary>
		public async Task Process()
		{
			// Repeats the button check, so an invocation that bypasses the disabled button does
			// nothing.
			if (!CanProcess.Value)
				return;
			var doc = CurrentDownload.Value;
			using var _ = Parent.TryLockUI2();
			Parent.IsAsyncOperationInProgress.Level++;
			try {
				await using (var session = await Parent.Env.SessionAsync(Token)) {
					// The notice is reloaded with its codes because the list items were loaded
					// without them.
					var stored = await session.Query<MarkingDocument>()
						.Where(x => x.Id == doc.Id)
						.FetchMany(x => x.Sgtins)
						.ToList();
					// First requires the notice to still be stored; a notice removed meanwhile
					// throws here.
					var current = stored.First();
					if (current.DocumentType == DocumentType._601_MoveOrderNotification)
						await Match601(session, current);
					else if (current.DocumentType == DocumentType._607_NotifyAccept)
						await Confirm607(session, current);
					// The notice is saved even for types that neither branch handles.
					await session.Save(current);
					await session.Commit();
				}
			}
			finally {
				Parent.IsAsyncOperationInProgress.Level--;
			}
			await LoadDownloads();
		}

		private async Task Match601(ISessionAsync session, MarkingDocument doc)
		{
			// Every address whose settings carry the notice's receiver id can hold the waybill.
			var ownAddressIds = Parent.Settings.Value.Waybills
				.Where(x => x.HonestSignId == doc.ReceiverId && x.BelongsToAddress != null)
				.Select(x => x.BelongsToAddress.Id)
				.ToArray();
			var day = doc.Date.Date;
			var next = day.AddDays(1);
			// The waybill must have the notice's number, a date on the same day, and one of those
			// addresses. If several match, the first one loaded is used.
			var waybill = (await session.Query<Waybill>()
				.Where(x => x.ProviderDocumentId == doc.Number && x.DocumentDate >= day && x.DocumentDate < next
					&& ownAddressIds.Contains(x.Address.Id))
				.FetchMany(x => x.Lines)
				.ToList())
				.FirstOrDefault();
			// Process still saves this status and comment, and the notice stays available for
			// another attempt.
			if (waybill == null) {
				doc.Processed = DocumentProcesses.NotProcceed;
				doc.Comment = $"Не найдена накладная №{doc.Number} от {doc.Date:d}";
				return;
			}

			// Only plain codes are matched; box codes were already expanded into their contents
			// when the notice was downloaded.
			var codes = doc.Sgtins.Where(x => x.IsSgtin).ToArray();
			var names = codes.Select(x => x.Sgtin).ToArray();
			// Codes that already have an action on this waybill get no second action, so
			// processing again adds nothing twice.
			var existing = await session.Query<SgtinAction>()
				.Where(x => x.DocId == waybill.Id && names.Contains(x.Sgtin))
				.Select(x => x.Sgtin)
				.ToList();
			foreach (var code in codes) {
				// A code whose GTIN has no line on the waybill stays unprocessed and lowers the
				// result to partial.
				var line = waybill.Lines.FirstOrDefault(x => x.Gtin == code.Gtin);
				if (line == null)
					continue;
				if (!existing.Contains(code.Sgtin))
					await session.Save(new SgtinAction(code.Sgtin, line, isForwardWaybill: true));
				code.Processed = true;
			}
			doc.Waybill = waybill;
			waybill.HsDocumentId = doc.Id;
			await session.Save(waybill);
			var matched = codes.Count(x => x.Processed);
			// For example, 10 codes with 7 on waybill lines give PartitalProcceed, 10 give
			// Procceed, and 0 give NotProcceed. A 601 without plain codes also ends as
			// NotProcceed.
			doc.Processed = matched == 0 ? DocumentProcesses.NotProcceed
				: matched == codes.Length ? DocumentProcesses.Procceed
				: DocumentProcesses.PartitalProcceed;
		}

		private async Task Confirm607(ISessionAsync session, MarkingDocument doc)
		{
			var names = doc.Sgtins.Where(x => x.IsSgtin).Select(x => x.Sgtin).ToArray();
			// Only unconfirmed, visible actions are taken; the IsSendToMarking check runs in
			// memory after loading.
			var actions = (await session.Query<SgtinAction>()
				.Where(x => names.Contains(x.Sgtin) && x.ConfirmId == null && !x.Hidden)
				.ToList())
				.Where(x => x.IsSendToMarking)
				.ToArray();
			foreach (var action in actions) {
				action.Confirm(doc.Id);
				await action.Update(session);
			}
			doc.Sgtins.Where(x => actions.Any(a => a.Sgtin == x.Sgtin)).Each(x => x.Processed = true);
			// For example, 5 listed codes with 5 matching sent actions give Procceed, 3 give
			// PartitalProcceed, and none give NotProcceed.
			doc.Processed = actions.Length == 0 ? DocumentProcesses.NotProcceed
				: actions.Length == names.Length ? DocumentProcesses.Procceed
				: DocumentProcesses.PartitalProcceed;
		}

		/// <summary>
		/// 605: the recalled codes of our closed waybills go back to the supplier in return
		/// documents tied to the notice.
		/// </summary>
		public async Task ReturnDoc()
		{
			if (!CanReturnDoc.Value)
				return;
			var doc = CurrentDownload.Value;
			using var _ = Parent.TryLockUI2();
			Parent.IsAsyncOperationInProgress.Level++;
			try {
				List<SgtinAction> actions;
				MarkingDocument current;
				await using (var session = await Parent.Env.SessionAsync(Token)) {
					current = (await session.Query<MarkingDocument>()
						.Where(x => x.Id == doc.Id)
						.FetchMany(x => x.Sgtins)
						.ToList()).First();
					var names = current.Sgtins.Where(x => x.IsSgtin).Select(x => x.Sgtin).ToArray();
					// Only confirmed waybill receipts of the recalled codes that no refusal has
					// claimed yet can be returned.
					actions = await session.Query<SgtinAction>()
						.Where(x => names.Contains(x.Sgtin) && x.TypeDoc == InventoryDocType.Waybill
							&& x.Confirmed && !x.Hidden && x.RefusedId == null)
						.ToList();
					await session.Commit();
				}
				// With no such codes the notice keeps its current status, and the user gets the
				// message.
				if (!actions.Any())
					throw new EndUserException("Не найдены принятые КИЗ из отзыва отправителя");
				var returns = await Parent.CreateReturnToSupplier(actions, current.Id);
				await using (var session = await Parent.Env.SessionAsync(Token)) {
					// When no return document was created the notice becomes NotProcceed, so
					// ReturnDoc stays enabled for another try.
					current.Processed = returns.Any() ? DocumentProcesses.ReturnDoc : DocumentProcesses.NotProcceed;
					current.Comment = returns.Any()
						? "Созданы возвраты: " + returns.Select(x => x.NumberDoc).Implode(", ")
						: "Накладные отзыва не закрыты";
					await session.Save(current);
					await session.Commit();
				}
			}
			finally {
				Parent.IsAsyncOperationInProgress.Level--;
			}
			await LoadDownloads();
		}
	}
}
