/*
 * A tab of the marking-upload screen that lists confirmed SgtinAction records for one UploadType,
 * tracks which upload is selected and which commands are enabled, and sends selected documents to
 * the Honest Sign system. The constructor wires reactive subscriptions so that activating the tab
 * or toggling ShowAllDate triggers Refresh. LoadUploads fills Uploads through SelectUploadBase.
 * Upload leads to UploadDocuments, which calls UploadDocument once per item; that method picks a
 * type-specific sender and then saves the actions. Every long step raises and lowers the shared
 * Parent.IsAsyncOperationInProgress.Level counter and writes progress to Parent.WaitDialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.HonestSign.Xml;
using DrateMex.Net.Client.Models.Inventory;
using Caliburn.Micro;
using Common.Tools;
using DynamicData.Binding;
using log4net;
using NHibernate.Linq;
using System.Reactive.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Models.Results;
using Newtonsoft.Json;
using System.Windows.Input;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Config.Caliburn;
using DocumentType = DrateMex.Net.Client.Models.HonestSign.Xml.DocumentType;
using DrateMex.Net.Client.Config.NHibernate;

namespace DrateMex.Net.Client.ViewModels.Waybills.UploadMarking
{
	public partial class UploadMarkingBase : ViewAware
	{
		/// <summary>
		/// Uses the parent's shared token source, so cancelling there stops loads and uploads here;
		/// when the parent has no source, these operations cannot be cancelled.
		/// </summary>
		protected CancellationToken _cancellationToken => Parent?.AsyncOperationCancellationTokenSource?.Token ?? CancellationToken.None;
		/// <summary>
		/// Cleared before the upload loop and read after it; if it is true by then, a background
		/// sync runs before the list is reloaded.
		/// </summary>
		bool _isSyncRequiredAfterUpload;
		public UploadMarkingBase(UploadType type, UploadMarking parent, bool isActive = false)
		{
			this.InitFields();
			IsActive.Value = isActive;
			Type = type;
			// Default window covers the last three days through today; for example, if today is
			// the 10th, Begin is the 7th.
			Begin.Value = DateTime.Today.AddDays(-3);
			End.Value = DateTime.Today;
			InactiveButton.Value = false;
			Parent = parent;
			Log = parent.GetLogger();
			// Each tab shows a fixed set of statuses; an unknown type gets an empty set, so its
			// queries match nothing.
			SupportSgtinActionStatus = (Type switch {
				UploadType.Current => new List<SgtinActionStatus> { SgtinActionStatus.Sent, SgtinActionStatus.Ready },
				UploadType.Success => new List<SgtinActionStatus>
				{
					SgtinActionStatus.Processed, SgtinActionStatus.Received, SgtinActionStatus.SsccUnpacked
				},
				UploadType.Failed => new List<SgtinActionStatus> { SgtinActionStatus.Error, SgtinActionStatus.Refused },
				_ => new List<SgtinActionStatus>()
			});
			// Each outcome document type becomes a filter entry whose caption comes from the
			// description on the matching DocumentType field.
			var outcomeDocumentTypes = OutcomeDocumentTypes.Cast<object>().Select(v => new ValueDescription(DescriptionHelper.GetDescription(typeof(DocumentType).GetField(v.ToString())), v)).ToList();
			FilterDocType.Value = outcomeDocumentTypes.Select(x => new Selectable<ValueDescription>(x)).ToList();
			CurrentUpload.ObserveOn(Parent.UiScheduler).Subscribe(EditUploadItemChanged);
			// Recomputed whenever the selection or the async-progress state changes. The order
			// matters: CanOpen depends on CanRefresh, and the next two depend on CanOpen. CanOpen
			// being true also guarantees CurrentUpload.Value is not null before its RequestId is
			// read.
			CurrentUpload.Select(x => x != null).Merge(Parent.IsAsyncOperationInProgress)
				.Subscribe(_ => {
					CanRefresh.Value = !Parent.IsAsyncOperationInProgress.Value
						&& !InactiveButton.Value;
					CanOpen.Value = CurrentUpload.Value != null
						&& CanRefresh.Value;
					CanOpenDocOrTicket.Value = CanOpen.Value
						&& (CurrentUpload.Value.RequestId.HasValue || CurrentUpload.Value.RefusedId.HasValue);
					CanUpload.Value = CanOpen.Value && CurrentUpload.Value?.CanSelectedForUpload == true;
				});
			ShowAllDate.Changed().Subscribe(async _ => await Refresh());
			IsActive
				.Changed()
				.ObserveOn(Parent.UiScheduler)
				.CatchSubscribe(async (_) => {
					// Loads lazily, on the first activation only; LoadOnce blocks later automatic
					// reloads.
					if (!LoadOnce && IsActive.Value)
						await Refresh();
				});
		}
		protected log4net.ILog Log;
		public UploadType Type { get; private set; }
		protected UploadMarking Parent { get; private set; }
		public AsyncOperationIndicator GetTicketInProgress { get; } = new AsyncOperationIndicator();
		public ObservableCollectionExtended<UploadItem> Uploads { get; } =
			new ObservableCollectionExtended<UploadItem>();
    public ObservableCollectionExtended<UploadDetail> Details { get; } =
        new ObservableCollectionExtended<UploadDetail>();
    public NotifyValue<List<Selectable<ValueDescription>>> FilterDocType
    { get; set; }
    public NotifyValue<ViewAware> Ticket { get; set; }
		public NotifyValue<UploadItem> CurrentUpload { get; set; }
		public NotifyValue<UploadDetail> CurrentDetail { get; set; }
		public NotifyValue<bool> CanOpen { get; set; }
		public NotifyValue<bool> CanRefresh { get; set; }
		public NotifyValue<bool> CanUpload { get; set; }
		public NotifyValue<bool> CanOpenDocOrTicket { get; set; }
		public NotifyValue<bool> IsActive { get; set; }
		public bool LoadOnce { get; protected set; }
		public NotifyValue<DateTime?> Begin { get; set; }
		public NotifyValue<DateTime?> End { get; set; }
		public NotifyValue<bool> IsCurrent { get; set; }
		public NotifyValue<bool> ShowAllDate { get; set; }
		public NotifyValue<bool> InactiveButton { get; set; }

    protected List<SgtinActionStatus> SupportSgtinActionStatus;
		public async Task LoadUploads()
		{
			// Sets the wait-dialog text before the progress counter rises.
			Parent.WaitDialog.Text = "Получение списка документов";
			Parent.WaitDialog.Description = null;
			Parent.IsAsyncOperationInProgress.Level++;
			try
			{
				var addressIds = Parent.Addresses2.Value?.Where(x => x.IsSelected).Select(x => x.Item.Id).ToArray();
				var docTypes = FilterDocType.Value?.Where(x => x.IsSelected).Select(x => x.Item.Value).Cast<DocumentType>().ToList();
				var begin = Begin.Value;
				var end = End.Value;
				// End is inclusive by day. An End of the 15th becomes midnight on the 16th, which
				// is used as an exclusive bound, so actions sent during the 15th are included.
				if(End.Value!=null)
					end = End.Value.Value.AddDays(1);
				// ShowAllDate overrides both dates with a span from 100 years ago to tomorrow.
				if (ShowAllDate.Value)
				{
					begin = DateTime.Now.AddYears(-100);
					end = DateTime.Now.AddDays(1);

				}
				await using (var sessionAsync = await Parent.Env.SessionAsync(_cancellationToken)) {
					// Missing dates fall back to the same wide span; a null address or type filter
					// is passed through unchanged.
					var uploads = await SelectUploadBase(sessionAsync, begin ?? DateTime.Now.AddYears(-100), end ?? DateTime.Now.AddDays(1), addressIds, docTypes?.ToArray());
						Uploads.Load(uploads);
					// An existing selection is kept; only an empty selection takes the first
					// loaded row.
					if (!CurrentUpload.HasValue)
						CurrentUpload.Value = uploads.FirstOrDefault();
					await sessionAsync.Commit();
				}
			}
			catch (Exception error)
			{
				// Failures are shown and logged but not rethrown, so callers such as
				// UploadDocuments carry on.
				Parent.Warning.ShowInfoMessage("Не удалось обновить список документов");
				Log.Error($"Ошибка при обновлении списка документов на вкладке '{Type.GetDescription()}'", error);
			}
			// Set even after a failure, so activating the tab again does not retry the load on its
			// own.
			LoadOnce = true;
			Parent.IsAsyncOperationInProgress.Level--;
		}

    /// <summary>
    /// Returns confirmed actions whose status is in this tab's set. When IsCurrent is true the date
    /// filter is skipped; otherwise DateSend must fall in the range from begin up to, but not
    /// including, end.
    /// </summary>
    protected virtual IQueryableAsync<SgtinAction> SelectUpload(ISessionAsync sessionAsync, DateTime? begin,
      DateTime? end)
    {
      var query = sessionAsync.Query<SgtinAction>()
        .Where(x => x.Confirmed)
        .Where(x => IsCurrent.Value || x.DateSend.HasValue && x.DateSend >= begin && x.DateSend < end)
        .Where(x => SupportSgtinActionStatus.Contains(x.Status));
      return query;
    }

		public virtual void Open()
		{
			if (!CanOpen)
				return;
			// SsccUnpack documents open as Waybill; other types, the stocktaking too, open as they are.
			var saveType =
				CurrentUpload.Value.TypeDoc == InventoryDocType.SsccUnpack ? InventoryDocType.Waybill :
				CurrentUpload.Value.TypeDoc;

			Parent.Shell.OpenDoc(CurrentUpload.Value.DocId, saveType);
		}

    public virtual async Task Upload()
    {
      // Silently does nothing while the command is disabled.
      if (!CanUpload)
        return;

      // The UI lock stays in place until the whole upload, including the reload and the error
      // dialog, has finished.
      using var _ = Parent.TryLockUI2();
      if (!Uploads.Any(x => x.SelectedForUpload))
        throw new EndUserException("Не выбраны документы для выгрузки в систему Честный знак");

			// Keeps only selected, selectable items that have at least one SGTIN; UploadDocuments
			// narrows these further.
			var uploadItems = Uploads.Where(x => x.SelectedForUpload && x.CanSelectedForUpload
				&& x.Details.SelectMany(d => d.Sgtins).Any())
        .ToArray();

      await UploadDocuments(uploadItems);
    }

    /// <summary>
    /// An action is uploadable when it is confirmed, and either has no request yet or ended in
    /// Error, Refused or None. For SsccUnpack documents, only non-SGTIN entries count.
    /// UploadDocument applies the same condition, so the two must be changed together.
    /// </summary>
    private static IEnumerable<SgtinAction> WhereCanUpload(IEnumerable<SgtinAction> sgtins)
    {
      return sgtins
        .Where(x => x.Confirmed
          && (!x.RequestId.HasValue || x.Status == SgtinActionStatus.Error || x.Status == SgtinActionStatus.Refused || x.Status == SgtinActionStatus.None)
          && (x.TypeDoc != InventoryDocType.SsccUnpack || !x.IsSgtin)
        );
    }

    public async Task UploadDocuments(UploadItem[] uploadItems)
    {
      try
      {
        Parent.IsAsyncOperationInProgress.Level++;
        uploadItems = uploadItems.Where(x => WhereCanUpload(x.Details.SelectMany(a => a.Sgtins)).Any()).ToArray();
        if (!uploadItems.Any())
          throw new EndUserException("Нет документов для выгрузки в систему Честный знак");
				// A background sync runs before any unpack document is sent.
				if (uploadItems.Any(x => x.TypeDoc == InventoryDocType.SsccUnpack))
				{
                    await Parent.BackgroundSync(60);
                }
				// Errors are collected per item so that one failed document does not stop the
				// others.
				var errorMap = new Dictionary<UploadItem, Exception>();
        var number = 0;
        var cnt = uploadItems.Length;
        _isSyncRequiredAfterUpload = false;
        foreach (var item in uploadItems)
        {
          // Cancellation is checked only between documents; a document already being sent is
          // finished.
          if (_cancellationToken.IsCancellationRequested)
            break;
          number++;
          Parent.WaitDialog.Text = $"Выгрузка документов в ИС Честный знак {number} из {cnt}";
          Parent.WaitDialog.Description = null;
          try
          {
            await UploadDocument(item);
            // The success timestamp is saved after each document that goes through.
            await Parent.UpdateLocalSettings("HsLastUploadSuccess", SystemTime2.Now());
          }
          catch (Exception error)
          {
            errorMap.Add(item, error);
            Log.Error($"Ошибка при отправке документов {item} в Честный Знак", error);
          }
        }

        if (_isSyncRequiredAfterUpload)
        {
          try
          {
            await Parent.BackgroundSync(60);
            Log.Info("Завершаем принудительную фоновую синхронизацию");
          }
          finally
          {
            // The flag is reset even if the sync throws.
            _isSyncRequiredAfterUpload = false;
          }
        }

        // Reloads so that the statuses written by UploadDocument appear in the list.
        await LoadUploads();

        if (errorMap.Any())
        {
          try
          {
            // The wait dialog is disabled while the error dialog is open, and is restored in the
            // finally block.
            Parent.WaitDialog.Enabled = false;
            await Parent.UpdateLocalSettings("HsLastUploadError", SystemTime2.Now());
            // Produces one line per failed item, in the form "item - translated message".
            var errors = string.Join(Environment.NewLine, errorMap.Select(x => $"{x.Key} - {TranslateError(x.Value)}"));
            await Parent.Dialog(new TextViewModel(errors) {
              DisplayName = "Выгрузка документов",
              Header = "Документы не были приняты"
            }, false, false);
          }
          finally
          {
            Parent.WaitDialog.Enabled = true;
          }
        }
      }
      finally
      {
        Parent.IsAsyncOperationInProgress.Level--;
      }
    }

    /// <summary>
    /// EndUserException messages pass through as they are. A message containing the authentication
    /// hint is replaced with advice to check the client credentials in the settings. Anything else
    /// becomes a generic text.
    /// </summary>
    public string TranslateError(Exception e)
    {
      if (e is EndUserException)
        return e.Message;

      if (e.Message.Contains("Проверьте аутентификационные данные"))
        return
          $"Не удалось авторизоваться в Честном Знаке. Проверьте правильность заполнения полей \"Идентификатор клиента\" и \"Секретный код\" в настройках программы.";

      return "Неизвестная ошибка";
    }

    protected async Task UploadDocument(UploadItem item)
    {
      // The connection is chosen by the document's address.
      var connect = Parent.GetConnect(item.Address);
      // Distinct removes actions that appear under several details, so each one is sent and saved
      // once.
      var sgtinActions = item.Details.SelectMany(x => x.Sgtins)
        .Distinct()
        .Where(x => x.Confirmed
          && (!x.RequestId.HasValue || x.Status == SgtinActionStatus.Refused || x.Status == SgtinActionStatus.Error || x.Status == SgtinActionStatus.None)
          && (x.TypeDoc != InventoryDocType.SsccUnpack || !x.IsSgtin)
        )
        .ToArray();

      // An EndUserException here reaches the user unchanged through TranslateError.
      if (!sgtinActions.Any())
        throw new EndUserException($"В документе '{item.TypeDoc.GetDescription()} {item.DocumentNumber} от {item.DocumentDate.ToShortDateString()}' отсутствуют КИЗ выгружаемые в ИС Честный знак");
      Parent.WaitDialog.Description = $"Отправка документа '{item.TypeDoc.GetDescription()} {item.DocumentNumber} от {item.DocumentDate.ToShortDateString()}'";
      // Each case casts Document to the class expected for that TypeDoc; SsccUnpack documents are
      // Waybill instances.
      switch (item.TypeDoc)
      {
        case InventoryDocType.Waybill:
          await WaybillUpload(connect, (Waybill)item.Document, sgtinActions);
          break;
        case InventoryDocType.Move:
          await DisplacementUpload(connect, (DisplacementDoc)item.Document, sgtinActions);
          break;
        case InventoryDocType.Writeoff:
          await WriteoffUpload(connect, (WriteoffDoc)item.Document, sgtinActions);
          break;
        case InventoryDocType.ReturnToSupplier:
          await ReturnUpload(connect, (ReturnDoc)item.Document, sgtinActions);
          break;
        case InventoryDocType.Shipping:
          await ShippingUpload(connect, (ShippingDoc)item.Document, sgtinActions);
          break;
        case InventoryDocType.SsccUnpack:
          await SsccUnpackUpload(connect, (Waybill)item.Document, sgtinActions);
          break;
        case InventoryDocType.Inventory2:
          await WriteoffByInventoryUpload(connect, (Inventory2Doc)item.Document, sgtinActions);
          break;
        default:
          // Unhandled types return before the save, so their actions are left untouched.
          return;
      }

      // The session is opened without the cancellation token. All actions are saved in one session
      // and committed together.
      await using (var sessionAsync = await Parent.Env.SessionAsync()) {
        foreach (var sgtinAction in sgtinActions)
          await sgtinAction.Update(sessionAsync);
        await sessionAsync.Commit();
      }
    }
	}
}
