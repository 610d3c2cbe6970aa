/*
 * Edits one shipping document, identified by a Guid, and its lines. Load fetches the document with
 * its addresses, lines, stocks and unpacking sources, and each new Doc value resets Lines.
 * OnInitialize derives the Can* flags from the document status, the selected line and the user's
 * write permission, and the actions check those flags before writing. Line changes update the
 * in-memory document first, then persist the line, its stock, the logs and the reserve records in
 * a session, and finish with Notify so other views re-read ShippingDoc and Stock. A scanned
 * marking code rides on Stock.SgtinBarcodeScanned until GetScanningSgtin validates and clears it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using System.Windows;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Waybills;
using Common.Tools;
using NHibernate;
using NHibernate.Linq;
using Common.NHibernate;
using DrateMex.Net.Client.Config.Caliburn;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class EditShippingDoc : SlimScreen, IPrintable, IBarcodeAware
	{
		/// <summary>
		/// Not readonly: Unpost replaces it with the id its result returns, and the next Load reads
		/// that document.
		/// </summary>
		private Guid id;

		public EditShippingDoc(Guid id)
		{
			this.id = id;

			DisplayName = "Редактирование расходной накладной";
			Lines = new ReactiveCollection<ShippingLine>();

			// Each assignment to Doc, including the one in Load, replaces the whole Lines
			// collection with that document's lines.
			Doc.Subscribe(x => Lines.Reset(x?.Lines));
			// When stock data changes elsewhere, the stocks of the current lines are refreshed;
			// the task goes to LogResult instead of being awaited.
			RxTrackDb(typeof(Stock)).CatchSubscribe(_ => RefreshStocks().LogResult());

			Commands.Add(new PrintCommand("УПД", PrintUniversalTransferDocument));
			Commands.Add(new PrintCommand("ТОРГ-12", Torg12));
			Commands.Add(new PrintCommand("Реестр сертификатов",
				() => PreviewAsync(new CertificateRegistry(Doc.Value, Settings.Value))));
			Commands.Add(new PrintCommand("Счет", BillDocument));
			Commands.Add(new PrintCommand("Счет-фактура", PrintInvoice));
			// The shell's print menu offers the same forms.
			foreach (var command in Commands.OfType<PrintCommand>())
				PrintMenuItems.Add(command);
		}

		public NotifyValue<ShippingDoc> Doc { get; set; }
		public ReactiveCollection<ShippingLine> Lines { get; set; }

		public NotifyValue<ShippingLine> CurrentLine { get; set; }
		public NotifyValue<bool> CanPost { get; set; }
		public NotifyValue<bool> CanUnpost { get; set; }
		public NotifyValue<bool> CanDelete { get; set; }
		public NotifyValue<bool> CanAdd { get; set; }
		public NotifyValue<bool> CanEdit { get; set; }
		public NotifyValue<bool> CanUnpack { get; set; }

		protected override void OnDeactivate(bool close)
		{
			// Pending edits are saved when the screen is left, unless another operation is still
			// running; the save is not awaited.
			if (!IsAsyncOperationInProgress)
			{
				Save().LogResult();
			}
			base.OnDeactivate(close);
		}

		protected override void OnInitialize()
		{
			base.OnInitialize();
			var canWrite = Login.HasWritePermission(PermissionItem.ShippingDoc);
			// With skipInitial false this emits the current status at once as well as every later
			// change, so the flags get values without waiting for an edit.
			var hasDoc = Doc.ObservableForProperty(x => x.Value.Status, false, false);
			// Delete, Edit and Unpack need a selected line, an Opened document and write
			// permission; canWrite is read once, here.
			var enabledButtons = hasDoc
				.CombineLatest(CurrentLine,
					(x, y) => y != null && x.Value == DocStatus.Opened
						&& canWrite);
			enabledButtons.Subscribe(CanDelete);
			enabledButtons.Subscribe(CanEdit);
			enabledButtons.Subscribe(CanUnpack);
			hasDoc.Subscribe(x => CanAdd.Value = x.Value == DocStatus.Opened && canWrite);
			// Post needs Opened and Unpost needs Closed, so at most one of them is enabled for a
			// given status.
			hasDoc.Select(x => x.Value == DocStatus.Opened && canWrite)
				.Subscribe(CanPost);
			hasDoc.Select(x => x.Value == DocStatus.Closed && canWrite)
				.Subscribe(CanUnpost);
		}

		void IBarcodeAware.BarcodeScanned(string barcode)
		{
			// The interface entry point hands the task to ProcessResult instead of awaiting it.
			ViewModelHelper.ProcessResult(BarcodeScanned(barcode), null);
		}

		public async Task BarcodeScanned(string barcode)
		{
			if (SgtinAction.IsMatchSgtin(barcode))
			{
				// Only stock with quantity above zero, not hidden, Available and at the document's
				// own address can supply a scanned marking code.
				var stock = await Query(s => Stock.SearchBySgtins(s, barcode)
					.Where(x => x.Quantity > 0 && !x.Hidden && x.Status == StockStatus.Available)
					.Where(x => x.Address.Id == Doc.Value.Address.Id)
					.FirstOrDefault());

				if (stock == null)
				{
					throw new EndUserException("Не удалось обнаружить остаток по КИЗу");					
				}

				// When this check returns true, the scan ends without adding anything.
				if (await CheckSgtinHS(Doc.Value, barcode, stock))
				{
					return;
				}

				// The code is carried on the stock into Add, where GetScanningSgtin picks it up.
				stock.SgtinBarcodeScanned = barcode;
				await Add(stock);
			}
			else
			{
				// A barcode that is not a marking code only selects a matching line; if no line
				// matches, nothing happens.
				var line = Lines.FirstOrDefault(x => x.Barcode == barcode);
				if (line != null)
				{
					CurrentLine.Value = line;
				}
			}
		}

		public virtual async Task RefreshStocks()
		{
			await Session(s => Doc.Value.Lines.Each(l => s.Refresh(l.Stock)));
		}

		public override async Task Load()
		{
			// The result is materialized before First so the fetched Lines collection is not
			// limited to one row; First throws if no document has this id.
			Doc.Value = await Query(s => s.Query<ShippingDoc>()
				.Fetch(x => x.Address)
				.Fetch(x => x.ShipTo)
				.Fetch(x => x.ShipToAddress)
				.FetchMany(x => x.Lines)
				.ThenFetch(x => x.Stock)
				.ThenFetch(x => x.UnpackingSource)
				.Where(x => x.Id == id)
				.ToArray()
				.First());
			DisplayName = "Редактирование расходной накладной " + Doc.Value?.DisplayName;
		}

		public Task BillDocument()
		{
			return PreviewAsync(new BillDocument(Doc.Value, Settings.Value));
		}

		private Task Torg12()
		{
			// The lines as shown in the view are used when available, so the form follows the
			// grid; otherwise all document lines are used.
			var lines = GetItemsFromView<ShippingLine>("Lines") ?? Doc.Value.Lines;
			var result = new Torg12Document<ShippingDoc>(Doc.Value, lines.Cast<ITorg12Line>().ToList(),
				Settings.Value, Login, Doc.Value.ExternalNumberdoc);
			var settings = (Torg12Settings) result.Settings;
			var to = Doc.Value.ShipTo;
			settings.To = $"{to.OrgFullName} ИНН:{to.Inn} {to.Address} Телефон:{to.Phone} КПП: {to.Kpp} Банк: {to.Bank} {to.BankAddress} р/с:{to.BankAccount} к/с:{to.BankLoroAccount} БИК: {to.BankBik}";
			// The payer is printed with the same details as the recipient.
			settings.Payer = settings.To;
			return PreviewAsync(result);
		}
	
	    public Task PrintUniversalTransferDocument()
		{
			return PreviewAsync(new UniversalTransferDocument(Doc.Value, Settings.Value));
		}

		public Task PrintInvoice()
		{
			return PreviewAsync(new InventoryInvoiceDocument(Doc.Value, Settings.Value));
		}
	
		public async Task Post()
		{
			if (!CanPost) return;
			// An external number is required, and the dialog must confirm it is free; cancelling
			// or a taken number stops the posting.
			if (string.IsNullOrEmpty(Doc.Value.ExternalNumberdoc))
			{
				Manager.Warning("Необходимо указать Внешний номер документа");
				return;
			}
			var dlg = new CheckNumberData(new List<ShippingDoc>() { Doc.Value }, GQLServiceClient);
			await ExecuteAsync(new DialogResult(dlg, false, false));
			if (dlg.WasCancelled || dlg.NotFreeExternalNumberdoc.HasValue) return;

			var needCreateWaybill = false;
			// A waybill can only be created when the document has a ship-to address; the answer is
			// collected before the session starts.
			if (Doc.Value.ShipToAddress != null)
			{
				needCreateWaybill = Confirm($"Хотите ли Вы создать документ приходная накладная для адреса '{Doc.Value.ShipToAddress.NameExt}' на основе данной расходной накладной?");
			}

			await Waybills.Marking.TryScan(this, Doc.Value);
			var SgtinActionsNotReciveHonestSign = false;
			// The query collects the codes attached to this document's lines, then looks for
			// actions with the same codes on the source waybill lines that are still New, Ready or
			// Sent.
			await Session(s => {
				var DocLinesIds = this.Lines.Select(x => x.Id).ToList();
				var DocWaybillLinesIds = this.Lines.Select(x => x.WaybillLineId).ToList();
				var DocLinesSgtins = s.Query<SgtinAction>().Where(x => DocLinesIds.Contains(x.DocLineId)).Select(x=>x.Sgtin).ToList();
				SgtinActionsNotReciveHonestSign = s.Query<SgtinAction>().Where(x => DocWaybillLinesIds.Contains(x.DocLineId) && DocLinesSgtins.Contains(x.Sgtin))
				.Any(x => x.Status == SgtinActionStatus.New || x.Status == SgtinActionStatus.Ready || x.Status == SgtinActionStatus.Sent);
			});
			if (SgtinActionsNotReciveHonestSign)
			{
				var result = Manager.Question("Одна или несколько приходных накладных с добавленными КИЗ не были отправлена в ЧЗ.\r\nОтправка документа вн.перемещение в ЧЗ завершиться ошибкой - \"Недопустимый переход в товаропроводящей цепочке\".\r\nНеобходимо сначала отправить приходные накладные в ЧЗ и после проводить документ расходная накладная.\r\nПровести документ?", MessageBoxButton.OKCancel);
				if (result == MessageBoxResult.Cancel) { return; };
			};

			using (TryLockUI2())
			{
				// The document is reloaded by id, and only Comment and ExternalNumberdoc are
				// copied from the edited copy before Post; the optional waybill is created in the
				// same session.
				await Session(s =>
				{
					var doc = s.Load<ShippingDoc>(id);
					doc.Comment = Doc.Value.Comment;
					doc.ExternalNumberdoc = Doc.Value.ExternalNumberdoc;
					doc.Post(s, Login);
					if (needCreateWaybill)
					{
						doc.CreateWaybillBasedShippingDoc(s, Settings, App, Login);
					}

				});
				Notify();
				if (Doc.Value.Lines.Any(x => x.Stock.KatMark == 2))
				{
					Manager.Warning("Документ проведен. НЕ забудьте отправить информацию о маркированной позиции через ЭДО!");
				}
				// Unless the screen is closed, it reloads to show the new status and the flags
				// that depend on it.
				if (Confirm("Документ оприходован, закрыть документ?"))
				{
					TryClose();
				} else
				{
					await Load();
				}
			}
		}

		private void Notify()
		{
			NotifyDbChanged(typeof(ShippingDoc));
			NotifyDbChanged(typeof(Stock));
		}

		public async Task Unpost()
		{
			if (!CanUnpost)
				return;

			using (TryLockUI2())
			{
				id = await Session(s =>
				{
					var doc = s.Load<ShippingDoc>(id);
					return doc.Unpost(s, App, Login).Id;
				});
				Notify();
				// The document is reloaded after the change notifications so it shows the unposted
				// state.
				BackgroundSync();
				await Load();
			}
		}

		public async Task Delete()
		{
			if (IsAsyncOperationInProgress)
				return;

			if (!CanDelete)
				return;

			var line = CurrentLine.Value;
			if (line == null)
				return;

			// The line leaves the grid only after the commit succeeds; if deletion throws, it
			// stays visible.
			await using (var s = await OpenSessionAsync())
			{
				await Doc.Value.DeleteLine(Config, s, line);
				await s.Save(Doc.Value);
				await s.Commit();
			}
			Lines.Remove(line);
			Notify();
		}

		public async Task Add()
		{
			await Add(null);
		}

		public async Task Add(Stock stock)
		{
			if (IsAsyncOperationInProgress)
				return;

			if (!CanAdd)
				return;

			// Without a stock from a scan, the user picks one in a search dialog restricted to the
			// document's address.
			if (stock == null)
			{
				var search = new StockSearch(Doc.Value.Address, "", StockSearch.Mode.ShippngDoc, false, null) { HideInternetOrder = true };
				await Dialog(search, false, true);
				stock = search.CurrentItem.Value;
			}

			// A stock already on the document never gets a second line; its line is selected and
			// reopened in adding mode, with the scanned code passed on.
			var line = Lines.FirstOrDefault(x => x.Stock.Id == stock.Id);
			if (line != null) {
				CurrentLine.Value = line;
				line.Stock.SgtinBarcodeScanned = stock.SgtinBarcodeScanned;
				await EnterLine(true);
				return;
			}

			var edit = new EditStock(stock, EditStock.Mode.EditQuantity, false, true, true, true) {
				MinQuantity = 1, 
				UnpackVisible = true
			};
			await Dialog(edit, false, false);
			var res = edit.Stock.Value;
			// The line is built from edit.Source, while price and quantity come from the edited
			// copy; MinQuantity 1 keeps the uint cast positive.
			await AddLine(edit.Source, res.RetailCost.Value, (uint)res.Quantity);
		}

		public async Task AddLine(Stock stock, decimal retailPrice, uint quantity)
		{
			// The line joins the grid before the session writes it.
			var (line, logs, reserveInfos) = Doc.Value.AddLine(stock, retailPrice, quantity);
			Lines.Add(line);
			var sgtin = await GetScanningSgtin(stock, line);

			await Session(s => {
				// InTransit stock is saved as a new row and its unpacking source updated; any
				// other stock is updated in place.
				if (line.Stock.Status == StockStatus.InTransit) {
					s.Save(line.Stock);
					s.Update(line.Stock.UnpackingSource);
				}
				else {
					s.Update(line.Stock);
				}
				s.Save(line);
				s.Update(Doc.Value);
				s.SaveEach(logs);
				s.SaveEach(reserveInfos);
				// A confirm action is written only when GetScanningSgtin returned a code that
				// passed validation.
				if (!string.IsNullOrEmpty(sgtin)) {
					SgtinAction.CreateConfirmSgtinActionsForDocLine(s, Doc.Value, line, new List<string>() { sgtin });
				}
			});

			Notify();
		}

		public Task Edit()
		{
			return EnterLine();
		}

		private async Task Save()
		{
			if (IsAsyncOperationInProgress)
				return;

			if (Doc.Value == null)
				return;

			// Closed documents are never written here, so leaving a posted document does not
			// overwrite it.
			if (Doc.Value.Status == DocStatus.Closed)
				return;

			await Session(s => s.Update(Doc.Value));
			Notify();
		}

		public Task EnterLine()
		{
			return EnterLine(false);
		}

		public async Task EnterLine(bool adding = false)
		{
			if (IsAsyncOperationInProgress)
				return;

			if (!CanEdit)
				return;

			var line = CurrentLine.Value;
			if (line == null)
				return;

			if (Doc.Value.Status == DocStatus.Closed)
				return;

			var prevStock = line.Stock;
			// The dialog edits a clone; Id and CountSgtinIsNotAvailable are copied onto it
			// explicitly.
			var editItem = prevStock.Clone();
			editItem.RetailCost = line.Price;
			if (adding) {
				// With remainder 5 and line quantity 3, adding opens with 8 and 3 reserved,
				// editing opens with 3, and both allow at most 8.
				editItem.Quantity = prevStock.Quantity + line.Quantity;
				editItem.ReservedQuantity = line.Quantity;
			}
			else {
				editItem.Quantity = line.Quantity;
			}
			editItem.Id = prevStock.Id;
			editItem.CountSgtinIsNotAvailable = prevStock.CountSgtinIsNotAvailable;
			// Captured before Update so the marking branches can compare the old and new
			// quantities.
			var prevQuanitiy = line.Quantity;
			var dialogResult = new EditStock(editItem, EditStock.Mode.EditQuantity, false, false, true, true) {
				MaxQuantity = prevStock.Quantity + line.Quantity,
				MinQuantity = 1
			};
			await ExecuteAsync(new DialogResult(dialogResult, false, false));

			// Quantity and price are applied after the dialog closes; a cancelled dialog throws
			// OperationCanceledException from the await above, so it never reaches the line.
			var (logs, reserveInfos) = line.Update((uint)editItem.Quantity, editItem.RetailCost.Value);

			string sgtin = null;
			// Lowering a marked line's quantity hides all its confirmed codes and warns if any
			// existed; raising it picks up a pending scanned code.
			if (line.IsMarking && line.Quantity < prevQuanitiy)
			{
				await using (var s = await OpenSessionAsync())
				{
					var hideActions = await SgtinAction.HideAllConfirmedForDocLine(s, Doc.Value, line.Id);
					if (hideActions.Any())
					{
						Manager.Warning($"Вы уменьшили количество у маркированного товара '{line.Stock}', и все уже подтвержденные КИЗы были очищены.\r\nВам нужно подтвердить КИЗы в форме 'Маркировка' заново!");
					}
					await s.Commit();
				}
			} else if (line.IsMarking && line.Quantity > prevQuanitiy)
			{
				sgtin = await GetScanningSgtin(line.Stock, line);
			}
			// Line, stock (if not null), logs, reserves, document and any confirm action are
			// committed in a single session.
			await using (var s = await OpenSessionAsync())
			{
				await s.Save(line);
				await s.SaveNotNull(line.Stock);
				await s.SaveEach(logs);
				await s.SaveEach(reserveInfos);
				await s.Save(Doc.Value);
				if (!string.IsNullOrEmpty(sgtin))
				{
					await SgtinAction.CreateConfirmSgtinActionsForDocLine(s, Doc.Value, line, new List<string>() { sgtin });
				}
				await s.Commit();
			}

			Notify();
		}
        
        public async Task Marking()
		{
			await Dialog(new Marking((BaseDoc)Doc.Value, false, false), false, true);
		}

		private async Task<string> GetScanningSgtin(Stock stock, BaseLine line)
		{
			// Null when there is no stock, it is not marked, or no code was scanned.
			if (stock == null || !stock.IsMarking || string.IsNullOrEmpty(stock.SgtinBarcodeScanned))
			{
				return null;
			}
			await using (var s = await OpenSessionAsync())
			{
				try
				{
					await SgtinAction.CheckExistsSgtin(s, Doc.Value, line, stock.SgtinBarcodeScanned, true);
				}
				catch (EndUserException ex)
				{
					// An invalid code is shown as a warning and dropped, so the line is still
					// written without it.
					Manager.Warning(ex.Message);
					stock.SgtinBarcodeScanned = null;
					return null;
				}

				var scanSgtin = stock.SgtinBarcodeScanned;
				// The code is cleared from the stock before returning so a later add or edit
				// cannot reuse it.
				stock.SgtinBarcodeScanned = null;
				await s.Commit();
				return scanSgtin;
			}
		}
	}
}
