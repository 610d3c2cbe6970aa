/*
 * Drives the view of current marking uploads. Each refresh reloads the upload list and, on the
 * first refresh only, can send all uploads automatically. It then fetches tickets for documents
 * already sent and reloads the list if any were processed. Finally it finds received waybill codes
 * that have no confirmation or refusal and are older than a configured number of days, lists them
 * in a dialog and creates supplier-return documents for them. The parent's busy level is raised
 * for the whole refresh and lowered only while the return check runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using Common.Tools;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Waybills.UploadMarking
{
	public partial class UploadMarkingCurrent : UploadMarkingBase
	{
		/// <summary>
		/// One-shot flag that limits automatic uploading to the first Refresh of this instance.
		/// </summary>
		private bool _canAutoProcessed;
		public UploadMarkingCurrent(UploadMarking parent) : base(UploadType.Current, parent, true)
		{
			_canAutoProcessed = true;
			// Уже нечего не идет можно обновлять
			Parent.IsAsyncOperationInProgress.Subscribe(x => CanReloadUpload.Value = !x);
			// Begin and End use keys specific to the current view, separate from the keys the
			// error view passes.
			Parent.SessionValue(Begin, "UploadMarkingBeginCurrent");
			Parent.SessionValue(End, "UploadMarkingEndCurrent");
			IsCurrent.Value = true;
		}

		public NotifyValue<bool> CanReloadUpload { get; set; }

		public override async Task Refresh()
		{
			try {
				Parent.WaitDialog.Text = "Получение списка документов";
				// This increment is undone in the outer finally, so the count stays balanced even
				// if LoadUploads throws.
				Parent.IsAsyncOperationInProgress.Level++;
				try {
					await LoadUploads();

					if (_canAutoProcessed) {
						// The flag is cleared before the upload is awaited, so later refreshes
						// skip auto-upload even if this one fails.
						_canAutoProcessed = false;
						if (Parent.LocalSettings.Value.HsAutoProcessOpenForm && Uploads.Count > 0)
							await UploadDocuments(Uploads.ToArray());
					}

					// The list is reloaded only when at least one ticket was processed, because
					// statuses may have changed.
					var anyProcessed = await ProcessSendStatus();
					if (anyProcessed)
						await LoadUploads();

					try {
						// The busy level is lowered while the return check shows its dialogs and
						// restored in the finally, so the outer decrement still balances.
						// Exceptions from the check reach the catch below and are logged.
						Parent.IsAsyncOperationInProgress.Level--;
						await CheckCreateReturnDoc();
					}
					finally {
						Parent.IsAsyncOperationInProgress.Level++;
					}
				}
				catch (Exception e) {
					await Parent.LogException(e, true);
				}
			}
			finally {
				Parent.IsAsyncOperationInProgress.Level--;
			}
		}

		// Обработка с тикетами и отказами/подтверждениями
		public async Task<bool> ProcessSendStatus()
		{
			var anyProcessed = false;
			// Only uploads in Sent status are polled, and the rest are left untouched.
			var sendItems = Uploads.Where(x => x.Status == SgtinActionStatus.Sent).ToList();
			if (!sendItems.Any())
				return anyProcessed;
			var processedWithError = new List<UploadItem>();
			var number = 0;
			var hsHttpErrorCount = 0;
			var cnt = sendItems.Count;
			foreach (var item in sendItems) {
				if (_cancellationToken.IsCancellationRequested)
					break;
				try {
					Parent.WaitDialog.Text = $"Обработка тикетов отправленных документов {++number} из {cnt}";
					Parent.WaitDialog.Description = "Получение тикета для документа '" + item.TypeDoc.GetDescription() + " " + item.DocumentNumber + " от " + item.DocumentDate.ToShortDateString() + "'";
					// Вот тут все id SgtinAction потому что Sgtin может быть возвраты туда же и по Sscc
					var sgtinActions = item.Details.SelectMany(x => x.Sgtins).Distinct().ToList();
					var connect = Parent.GetConnect(item.Address);
					// An item with no codes is neither processed nor counted as failed, so it
					// stays in Sent status.
					if (sgtinActions.Any()) {
						await ProcessTicket(connect, item, sgtinActions);
						// The item becomes Error if any of its codes ended in Error after the
						// ticket; otherwise its status is kept.
						item.Status = sgtinActions.Any(x => x.Status == SgtinActionStatus.Error)
							? SgtinActionStatus.Error
							: item.Status;
						item.NotifyUpdate();
						anyProcessed = true;
						continue;
					}
				}
				catch (Exception ex) {
					// A failed HTTP call is counted both here and in the general failure list, so
					// one document can trigger both warnings.
					if (ex is HsHttpException)
						hsHttpErrorCount++;
					processedWithError.Add(item);
					Log.Error("Не удалось обработать документ", ex);
				}
			}

			if (processedWithError.Count > 0)
				Parent.Warning.ShowInfoMessage($"Не удалось обработать {processedWithError.Count} документ(ов)");
			if (hsHttpErrorCount > 0) {
				var msg = hsHttpErrorCount > 1 ? $"Не удалось получить ticket по {hsHttpErrorCount} документам" : "Не удалось получить ticket по документу";
				Parent.Warning.ShowInfoMessage(msg);
			}
			return anyProcessed;
		}

		// Проверка просроченных КИЗов на возврат поставщику
		protected virtual async Task CheckCreateReturnDoc()
		{
			// Zero turns the check off. For example, 14 sets the cutoff to today minus 14 days, so
			// only codes sent before midnight of that day qualify.
			var days = Parent.Settings.Value.HsAutoReturnOlderThan;
			if (days == 0)
				return;
			// Крайняя дата для возврата
			var date = DateTime.Today.AddDays(-days);
			// Статус принят (по таким не было подтверждения/отказа +  создан документ подтверждения или отказа) дата отправки меньше date
			List<SgtinAction> sgtinActions = null;
			List<Waybill> waybills = null;
			await using (var sessionAsync = await Parent.Env.SessionAsync(_cancellationToken)) {
				sgtinActions = await sessionAsync.Query<SgtinAction>().Where(x => x.TypeDoc == InventoryDocType.Waybill
					&& x.Status == SgtinActionStatus.Received
					&& !x.IsForwardWaybill
					&& x.RequestId != null
					&& x.ConfirmId == null
					&& x.RefusedId == null
					&& x.DateSend < date)
					.ToList();
				// Returning here ends the session without a commit.
				if (!sgtinActions.Any())
					return;
				var waybillIds = sgtinActions.Select(x => x.DocId).Distinct().ToArray();
				waybills = await sessionAsync.Query<Waybill>().Where(x => waybillIds.Contains(x.Id)).ToList();
				// The session is committed only when matching waybills were loaded; otherwise the
				// method stops.
				if (waybills.Any())
					await sessionAsync.Commit();
				else
					return;
			}

			var msg = string.Empty;
			var groupsSgtin = sgtinActions.GroupBy(x => x.DocId);
			var msgFull = $"Внимание, будут созданы документы \"Возврат поставщику\" ввиду отсуствия отказа/подтверждения по отправленным КИЗ ИС Честный знак по истечении {days} дн.: \r\n";
			// The message covers only the groups whose waybill was loaded, while the loop below
			// iterates every group.
			groupsSgtin.Each(x => {
				var w = waybills.FirstOrDefault(y => y.Id == x.Key);
				if (w == null)
					return;
				msg += "По " + w.DisplayName + " " + w.NumberDoc +
					   " от " + w.Date.ToShortDateString() +
					   " созданой '" + w.UserCreate +
					   "'\r\nКИЗ:\r\n";
				x.Each(d => msg += "  '" + d.Sgtin + "'\r\n");
			});

			var doc = new DocModel<TextDoc>(new TextDoc("Список накладных, по которым будет созданы документы возврата", msg, msgFull));
			// The list dialog is awaited first, so return documents are created only after it
			// closes.
			await Parent.Env.ResultRunner.Invoke(new DialogResult(doc, false, true));

			var returnDocs = new List<ReturnDoc>();
			foreach (var g in groupsSgtin) {
				// Each waybill group is passed with its own codes and the waybill id.
				returnDocs.AddRange(await Parent.CreateReturnToSupplier(g.ToList(), g.Key));
			}

			// The summary dialog appears only if at least one return document was created.
			if (returnDocs.Any()) {
				msg = string.Empty;
				returnDocs.Each(x => msg += $"Создан документ {x.DisplayName} {x.NumberDoc} от {x.Date.ToShortDateString()}\r\n");
				doc = new DocModel<TextDoc>(new TextDoc("Созданные документы", msg, ""));
				await Parent.Dialog(doc, false, true);
			}
		}
	}
}
