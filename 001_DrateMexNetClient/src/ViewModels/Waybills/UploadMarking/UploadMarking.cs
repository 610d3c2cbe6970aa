/*
 * Runs the marking-exchange screen: Load creates the service, caches addresses and validates, then
 * asks the server through a GraphQL mutation whether another copy already holds the exchange. If
 * one does, or validation fails, it disables the buttons of all four tab view models; otherwise it
 * starts a minute-by-minute usage refresh and refreshes the active tab. The class also builds
 * supplier return documents from grouped SGTIN actions, pulls rejection records page by page from
 * each connected client to flag matching stock, and stamps error times into local settings. The
 * IsAsyncOperationInProgress counter shows or closes the wait dialog, whose cancellation is linked
 * to the screen's close token.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using DrateMex.Contract;
using DrateMex.Net.Client.Config;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.HonestSign.Json;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Parts;
using Common.Tools;
using Common.Tools.Helpers;
using ReactiveUI;
using Caliburn.Micro;
using Common.NHibernate;
using NHibernate.Linq;
using DrateMex.Net.Client.ViewModels.Dialogs;
using GraphQL;
using Action = System.Action;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Address = DrateMex.Net.Client.Models.Address;

namespace DrateMex.Net.Client.ViewModels.Waybills.UploadMarking
{
	public class UploadMarking : HonestSign.BaseViewModel
	{
		/// <summary>
		/// Shape of the mutation response; the property name matches the returned field so it can
		/// be deserialized directly.
		/// </summary>
		public class ResponceIsUsed
		{
			public checkHonestSignUsed[] checkHonestSignUsed { get; set; }
		}

		/// <summary>
		/// One entry per claim the server reports: the copy id in User_Id and the address it holds
		/// in AddressId.
		/// </summary>
		public class checkHonestSignUsed
		{
			public uint User_Id { get; set; }
			public uint AddressId { get; set; }
		}

		public UploadMarking()
		{
			Addresses2.Value = new List<Selectable<Address>>();
			DisplayName = "Активный обмен с ИС Честный знак";
			Warning = new InlineEditWarning(Manager);
			WaitDialog = new WaitDialog(Manager, UiScheduler);

			// Each tab view model receives this instance, so they share its service, wait dialog
			// and session.
			UploadMarkingDocsReadyAndSent = new UploadMarkingCurrent(this);
			UploadMarkingDocsWithError = new UploadMarkingError(this, false);
			UploadMarkingDocsWithSuccess = new UploadMarkingSuccess(this, false);
			UploadMarkingDocsIncome = new UploadMarkingIncome(this);

			// When an operation starts, an existing source is reused unless it is already
			// cancelled; a cancelled one is replaced so the new operation does not begin
			// cancelled. Linking to CloseCancellation means closing the screen also cancels the
			// operation.
			IsAsyncOperationInProgress.Subscribe(x => {
				if (x) {
					if (AsyncOperationCancellationTokenSource == null ||
						AsyncOperationCancellationTokenSource.IsCancellationRequested) {
						AsyncOperationCancellationTokenSource
							= CancellationTokenSource.CreateLinkedTokenSource(CloseCancellation.Token);
					}
					WaitDialog.Show(AsyncOperationCancellationTokenSource, true);
				}
				else {
					WaitDialog.Close();
				}
			});

		}

		public log4net.ILog GetLogger()
		{
			return Log;
		}

		public IUploadMarkingService Service { get; set; }
		public NotifyValue<IList<Selectable<Address>>> Addresses2 { get; set; }
		public UploadMarkingCurrent UploadMarkingDocsReadyAndSent { get; set; }
		public UploadMarkingError UploadMarkingDocsWithError { get; set; }
		public UploadMarkingSuccess UploadMarkingDocsWithSuccess { get; set; }
		public UploadMarkingIncome UploadMarkingDocsIncome { get; set; }
		public InlineEditWarning Warning { get; set; }
		public bool IsAutoLoad { get; set; } = true;
		/// <summary>
		/// A new Guid per instance identifies this window's session in the usage mutation.
		/// </summary>
		public Guid Seans { get; set; } = Guid.NewGuid();
		public Address[] _allAddresses;

		/// <summary>
		/// The token source handed to the wait dialog, which lets the dialog cancel the running
		/// operation.
		/// </summary>
		public CancellationTokenSource AsyncOperationCancellationTokenSource;
		public WaitDialog WaitDialog;

		public override async Task Load()
		{
			// Created only when none has been assigned, so a preset service is kept.
			Service ??= new UploadMarkingService(GQLServiceClient, Log);
			// Addresses are read from the database only on the first Load; later loads reuse them.
			if (_allAddresses==null)
			{
				_allAddresses = await Query(s => s.Query<Address>().ToArray());
				Addresses2.Value = Addresses.Select(x => new Selectable<Address>(x)).ToList();
			}

			// The dialog stays disabled during validation and the usage check, and is re-enabled
			// only on the path that goes on to refresh a tab.
			WaitDialog.Enabled = false;
			if (await InitValidate()) {
				var used = await GetUsed();
				// GetUsed returns null for an empty response, so any non-empty list here means
				// another copy already holds the exchange.
				if (used != null && used.Any()) {
					Manager.Warning(
						$"Активный обмен с ИС Честный знак уже открыт на копии {used.First().User_Id} " +
						$"для адресов {used.Select(x => x.AddressId).Implode(";")}, необходимо предварительно его закрыть. " +
						$"Активный обмен с ИС Честный знак одновременно возможен только на одной копии");
					UploadMarkingDocsReadyAndSent.InactiveButton.Value = true;
					UploadMarkingDocsIncome.InactiveButton.Value = true;
					UploadMarkingDocsWithError.InactiveButton.Value = true;
					UploadMarkingDocsWithSuccess.InactiveButton.Value = true;
					return;
				}
				else {
					// The polling loop is started without being awaited and keeps running until
					// CloseCancellation is cancelled.
					new Thread(async () =>
							   {
								   await SetHSIsUsed();
							   }).Start();
					WaitDialog.Enabled = true;
					// Only one tab is refreshed: the first active one, checked in this order.
					if ((UploadMarkingDocsReadyAndSent.IsActive)) {
						await UploadMarkingDocsReadyAndSent.Refresh();
					}
					else if ((UploadMarkingDocsWithError.IsActive)) {
						await UploadMarkingDocsWithError.Refresh();
					}
					else if ((UploadMarkingDocsWithSuccess.IsActive)) {
						await UploadMarkingDocsWithSuccess.Refresh();
					}
					else if ((UploadMarkingDocsIncome.IsActive)) {
						await UploadMarkingDocsIncome.Refresh();
					}
				}

			}
			else {
				await UpdateLocalSettings(nameof(Models.LocalSettings.HsLastDownloadError), SystemTime2.Now());
				await UpdateLocalSettings(nameof(Models.LocalSettings.HsLastUploadError), SystemTime2.Now());
				UploadMarkingDocsReadyAndSent.InactiveButton.Value = true;
				UploadMarkingDocsIncome.InactiveButton.Value = true;
				UploadMarkingDocsWithError.InactiveButton.Value = true;
				UploadMarkingDocsWithSuccess.InactiveButton.Value = true;
			}
		}

		/// <summary>
		/// Sets a LocalSettings property chosen by name through reflection on the first stored row,
		/// then publishes the updated entity. A value of a different type goes through the property
		/// type's TypeDescriptor converter with the invariant culture, so the string "true" becomes
		/// true for a bool property. A null value is assigned as is. An unknown name throws
		/// ApplicationException.
		/// </summary>
		public async Task UpdateLocalSettings(string propertyName, object value)
		{
			var localSettingsValue = LocalSettings;
			var localSettings =
				await Session(
					s => {
						var settings = s.Query<LocalSettings>().First();
						var prop = settings.GetType().GetProperty(propertyName) ??
							throw new ApplicationException($"Не найдено поле локальных настроек {propertyName}");
						if (value != null && !prop.PropertyType.IsInstanceOfType(value)) {
							var converter = TypeDescriptor.GetConverter(prop.PropertyType);
							value = converter.ConvertFrom(null, CultureInfo.InvariantCulture, value);
						}

						prop.SetValue(settings, value);
						s.Update(settings);
						return settings;
					});
			localSettingsValue.Value = localSettings;
		}

		/// <summary>
		/// The upload flag picks which error timestamp is updated before the error is logged and
		/// shown to the user.
		/// </summary>
		public async Task LogException(Exception exception, bool upload)
		{
			await UpdateLocalSettings(
				upload ? nameof(Models.LocalSettings.HsLastUploadError) : nameof(Models.LocalSettings.HsLastDownloadError),
				SystemTime2.Now());
			Log.Error("Ошибка обмена данными", exception);
			Manager.Warning(HsClient.HandleException(exception));
		}

		/// <summary>
		/// Public pass-through to the base implementation, hiding the inherited member with new.
		/// </summary>
		public  new IDisposable TryLockUI2()
		{
			return base.TryLockUI2();
		}

		/// <summary>
		/// The wait dialog is closed first so it does not outlive the screen.
		/// </summary>
		public override void TryClose(bool? dialogResult)
		{
			WaitDialog.Close();
			base.TryClose(dialogResult);
		}

		public  Task Sync()
		{
			return base.Sync();
		}

		/// <summary>
		/// Waits up to timeoutInSec seconds, 20 by default.
		/// </summary>
		public Task BackgroundSync(int timeoutInSec = 20)
		{
			WaitDialog.Description = "Синхронизация изменений с сервером";
			return BackgroundSyncAndWait(TimeSpan.FromSeconds(timeoutInSec));
		}
		/// <summary>
		/// Groups actions by waybill and loads each waybill only if it is Closed. A ReturnDoc is
		/// created only when its first matching line is found, so a waybill with no matching lines
		/// yields no document. For each line, reserved actions cancel pending waits and the return
		/// line gets the count of all actions: three actions with two reserved give
		/// CancelWaitSgtin(2) and a return line of 3. Each action is marked returned with
		/// docId_605, and a new SgtinAction links its sgtin to the return line.
		/// </summary>
		public virtual async Task<List<ReturnDoc>> CreateReturnToSupplier(IList<SgtinAction> sgtinActions,
			Guid? docId_605 = null)
		{
			var returnDocs = new List<ReturnDoc>();
			var docs = sgtinActions.GroupBy(x => x.DocId);
			foreach (var group in docs) {
				var waybill = await Session<Waybill>(s => s.Query<Waybill>()
						.Where(x => x.Id == group.Key)
						.Where(x => x.Status == WaybillStatus.Closed)
						.Fetch(x => x.Address)
						.Fetch(x => x.Supplier)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.Stock)
						.ToList()
						.FirstOrDefault()
					);
				if (waybill != null) {
					var returnDoc = new ReturnDoc(waybill.Address, App, Login, waybill.Supplier);
					var groupLines = group.GroupBy(x => x.DocLineId).ToArray();
					if (groupLines.Any()) {
						await Session(s => {
							var first = true;
							foreach (var line in groupLines) {
								// Line ids that are not on the fetched waybill are skipped.
								var waybillLine = waybill.Lines.FirstOrDefault(x => x.Id == line.Key);
								if (waybillLine != null) {
									if (first) {
										returnDoc.Create(s, App, Login);
										first = false;
									}
									//Тут добавляем исключенные элементы в ожидающие
									var countActions = line.Where(x => x.ReserveStatus == SgtinActionReserveStatus.Reserved).Count(); 
									if (countActions>0)
									s.Save(waybillLine.Stock.CancelWaitSgtin(countActions));
									s.Update(waybillLine.Stock);
									var returnLine = returnDoc.AddLine(s, waybillLine.Stock, line.Count());
									s.Save(returnLine);
									line.Each(x => {
										x.ReturnDoc(docId_605);
										x.Update(s);

										s.Save(new SgtinAction(x.Sgtin, returnLine));
									});
								}
							}

							// first is still true only if no line matched, and then nothing is
							// saved or returned for this waybill.
							if (!first) {
								returnDoc.HsDocumentId = docId_605;
								s.Update(returnDoc);
								returnDocs.Add(returnDoc);
							}
						});
					}
				}
			}

			return returnDocs;
		}

		/// <summary>
		/// async void, so the caller cannot observe failures; every exception is therefore caught
		/// here and recorded as a download error.
		/// </summary>
		public async void LoadRejection()
		{
			try {
			var docs = new List<RejectionResultEntrie>();
			await using (var sessionAsync = await OpenSessionAsync())
			{
				var rejectsDb = await sessionAsync.Query<Rejections>().ToList();
				// Requests start from the newest stored HaltDocDate, or DateTime.MinValue when
				// none is stored. Records from that day come back again and are dropped below by
				// HaltId.
				var maxDate = rejectsDb.Any()
					? rejectsDb.OrderByDescending(x => x.HaltDocDate).First().HaltDocDate
					: DateTime.MinValue;
				foreach (var client in _connects)
				{
					var result = await GetNewDocuments(client.Value, maxDate);
					if (result.Any())
						docs.AddRange(result);
				}

				var haltIds = rejectsDb.Select(x => x.HaltId).ToList();
				// Only HaltIds already in the database are excluded.
				var rejectHs = docs.Where(x => !haltIds.Contains(x.HaltId))
					.Select(x => new Rejections
					{
						GuidId = Guid.NewGuid(),
						Inn = x.Inn,
						SgtinCount = x.SgtinCount,
						Gtin = x.Gtin,
						HaltDocDate = x.HaltDocDate,
						HaltDate = x.HaltDate,
						OpDate = x.OpDate,
						batch = x.batch,
						HaltDocNum = x.HaltDocNum,
						HaltId = x.HaltId,
						HaltType = x.HaltType,
						RegDate = x.RegDate,
						RegNum = x.RegNum
					})
					.ToList();

				// Stock updates, the new rejections and the commit all happen in one session, so
				// they are committed together.
				var process = await ProcessReject(sessionAsync, rejectHs);

				foreach (var x in rejectHs)
					await x.Save(sessionAsync);
				await sessionAsync.Commit();
				// A sync runs only when some stock status changed.
				if (process) await BackgroundSync();
			}
			}
			catch (Exception e) {
				await LogException(e, false);
			}
		}

		/// <summary>
		/// Fetches pages of 100. With Total = 250, requests start at 0, 100 and 200, and the loop
		/// stops at i = 3 because 300 is not below 250. The Level counter is raised for the wait
		/// dialog, and the finally block restores it even when a request throws.
		/// </summary>
		public async Task<List<RejectionResultEntrie>> GetNewDocuments(IHsClient client, DateTime maxDate)
		{
			IsAsyncOperationInProgress.Level++;
			try {
			WaitDialog.Text = $"Получение забраковки из Честного знака \r\nЗагружено";
			WaitDialog.Description = $"С использованием сертификата {client.Name}";
			var filter = new RejectionRequest
			{
				Count = 100,
				StartFrom = 0,
				Filter = new RejectionRequestFiter {StartHaltDocDate = maxDate.ToString("yyyy-MM-dd")}
			};
			var docs = new List<RejectionResultEntrie>();
			var result = await client.GetRejections(filter);
			docs.AddRange(result.Items);
			if (result != null && result.Items.Any() && result.Total > 100)
				for (var i = 1; i * 100 < result.Total; i++)
				{
					filter.StartFrom = i * 100;
					result = await client.GetRejections(filter);
					docs.AddRange(result.Items);
					WaitDialog.Text =
						$"Получение забраковки из Честного знака \r\nЗагружено {i * 100} документов из {result.Total}";
				}

			return docs;
			}
			finally {
				IsAsyncOperationInProgress.Level--;
			}
		}
		/// <summary>
		/// Loads stock whose Gtin and SerialNumber are each in the rejection lists, then keeps only
		/// exact (Gtin, batch) pairs through the lookup. Only the first rejection per pair counts.
		/// HaltType 0 moves Unknown stock to Perhaps and stores the HaltId; HaltType 1 moves
		/// Perhaps stock back to Unknown and clears it. Both require HaltId to parse as a Guid, and
		/// each change writes two StockLog entries. Returns whether anything changed.
		/// </summary>
		public async Task<bool> ProcessReject(ISessionAsync sessionAsync, List<Rejections> rejections)
		{
			var gtins = rejections.Select(x => x.Gtin).ToList();
			var batchs = rejections.Select(x => x.batch).ToList();
			// Rejections with a null Gtin or batch are left out of the lookup and never match.
			var gtinBatchLookup = rejections
				.Where(x => x.Gtin != null && x.batch != null)
				.GroupBy(x => (x.Gtin, x.batch))
				.ToDictionary(x => x.Key);

			var stocks = await sessionAsync.Query<Stock>()
				.Where(x => gtins.Contains(x.Gtin) && batchs.Contains(x.SerialNumber))
				.ToList();
			var process = false;
			foreach (var stock in stocks)
			{
				if (gtinBatchLookup.TryGetValue((stock.Gtin, stock.SerialNumber), out var rejList))
				{
					var reject = rejList.First();
					if (reject.HaltType == 0 && stock.RejectStatus == RejectStatus.Unknown &&
					    Guid.TryParse(reject.HaltId, out var newHsid))
					{
						stock.RejectStatus = RejectStatus.Perhaps;
						stock.HaltId = newHsid;
						await sessionAsync.Save(stock);
						await sessionAsync.Save(new StockLog(stock.Id, nameof(stock.RejectStatus),
							stock.RejectStatus, false));
						await sessionAsync.Save(new StockLog(stock.Id, nameof(stock.HaltId),
							stock.HaltId, false));
						process = true;
					}

					if (reject.HaltType == 1 && stock.RejectStatus == RejectStatus.Perhaps &&
					    Guid.TryParse(reject.HaltId, out var newHsid2))
					{
						stock.RejectStatus = RejectStatus.Unknown;
						stock.HaltId = null;
						await sessionAsync.Save(stock);
						await sessionAsync.Save(new StockLog(stock.Id, nameof(stock.RejectStatus),
							stock.RejectStatus, false));
						await sessionAsync.Save(new StockLog(stock.Id, nameof(stock.HaltId),
							stock.HaltId, false));
						process = true;
					}
				}
			}
			return process;
		}
		
		/// <summary>
		/// While the screen is active, the claim is refreshed once a minute. Errors are only logged
		/// so the loop keeps running. Cancelling the delay throws, which is swallowed, and the loop
		/// condition then ends the loop.
		/// </summary>
		public async Task SetHSIsUsed()
		{
			while (!CloseCancellation.Token.IsCancellationRequested) {
				if (IsActive) {
					try {
						await GetUsed();
					}
					catch (Exception e) {
						Log.Error("Ошибка обмена данными", e);
					}
				}

				if (CloseCancellation.Token.IsCancellationRequested) return;

				try {
					await Task.Delay(TimeSpan.FromMinutes(1), CloseCancellation.Token);
				}
				catch (Exception) {
				}
			}
		}
		protected override void OnDeactivate(bool close)
		{
			// close = true is sent when the screen deactivates; the task is handed to LogResult
			// instead of being awaited.
			Helpers.Util.LogResult(GetUsed(true));
			base.OnDeactivate(close);
		}
		/// <summary>
		/// Sends this instance's Seans, the App id and the close flag, and returns the entries the
		/// server reports. It returns null when GQLClient is null or the response has no entries,
		/// and Load treats any entry as a conflict.
		/// </summary>
		public async Task<List<checkHonestSignUsed>> GetUsed(bool close=false)
		{
			if (GQLClient == null) return null;
			var newData = await Shell.GQLServiceClient.GraphQLMutation<ResponceIsUsed>(new GraphQLRequest
			{
				Query =
					@"
mutation checkHonestSignUsed($seansId: UUID!, $userId: uint!, $close: Boolean!) {
		checkHonestSignUsed(seansId: $seansId, userId: $userId, close: $close){
    user_Id
    addressId
  }
}
",
				Variables = new
				{
					seansId = Seans,
					userId = App.Id,
					close = close,
				}
			});
			if (newData == null || newData.checkHonestSignUsed == null || newData.checkHonestSignUsed.Length == 0) return null;
			return newData.checkHonestSignUsed.ToList();
		}

	}
}
