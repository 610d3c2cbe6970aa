/*
 * Edits one quarantine document. It loads the document with its address, lines and source stocks,
 * and lets the user add lines from a stock search or an SGTIN scan, change line quantities, delete
 * lines, post, unpost and print an act. Lines mirrors Doc.Value.Lines and is reset whenever a
 * Stock change message or DbReloadToken fires. The Can* flags come from document status, write
 * permission and the current line, and they gate the commands. Line and stock changes are written
 * in their own session, then Save writes the document, but only while it is Opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Waybills;
using Caliburn.Micro;
using Common.NHibernate;
using Common.Tools;
using NHibernate;
using NHibernate.Linq;
using ReactiveUI;
using static DrateMex.Net.Client.Config.Caliburn.ViewModelHelper;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class EditQuarantineDoc : SlimScreen, IPrintable, IBarcodeAware
	{
		/// <summary>
		/// Key used by Load and Post; UnPost replaces it with the id of the document that Unpost
		/// returns.
		/// </summary>
		private Guid id;

		private EditQuarantineDoc()
		{
			DisplayName = "Редактирование документа Перемещение в карантин";
			Doc.Value = new QuarantineDoc();
			Lines = new ReactiveCollection<QuarantineLine>();
			PrintMenuItems.Add(new MenuItem {
				Header = "Акт перемещения в карантин",
				Command = new Command(PrintQuarantineAct),
				HorizontalContentAlignment = HorizontalAlignment.Left,
				VerticalContentAlignment = VerticalAlignment.Center
			});
			// Passing CloseCancellation.Token to Subscribe ends this subscription when the screen
			// closes.
			Bus.Listen<DbChangedMessage>().Where(x => x.Type == typeof(Stock))
				.Merge(DbReloadToken)
				.Subscribe(_ => {
					RxQuery(s => {
						var stockIds = Doc.Value.Lines.Where(x => x.SrcStock != null)
							.Select(x => x.SrcStock.Id)
							.ToArray();
						// With no source stocks there is nothing to query, so an empty list is
						// returned and Lines is still reset below.
						if (stockIds.Length == 0)
							return new List<Stock>();
						return s.Query<Stock>().Where(x => stockIds.Contains(x.Id)).Fetch(x => x.Address).ToList();
					}).Subscribe(stocks => {
						//проводка могла быть выполнена из коробки при помощи открытой формы остатки
						if (Doc.Value.Status == DocStatus.Opened) {
							foreach (var line in Doc.Value.Lines) {
								if (line.SrcStock != null) {
									var stock = stocks.FirstOrDefault(x => x.Id == line.SrcStock.Id);
									if (stock != null) {
										// The line's stock reference is swapped only when the
										// reloaded quantity differs from the line quantity; a
										// stock missing from the reload keeps the old reference.
										if (stock.Quantity != line.Quantity) {
											//количество в остатке изменилось, т.к. была проведена коробка с данным КИЗом количество в остатке будет 0
											//обновляем ссылку на остаток, чтобы StockId указывал на пустой остаток
											line.SrcStock = stock;
										}
									}
								}
							}
						}
						// Runs for every document status, not only Opened.
						Lines.Reset(Doc.Value.Lines);
					});
				}, CloseCancellation.Token);
		}

		public EditQuarantineDoc(Guid id) : this()
		{
			this.id = id;
		}

		public NotifyValue<QuarantineDoc> Doc { get; set; }
		public ReactiveCollection<QuarantineLine> Lines { get; set; }
		public NotifyValue<QuarantineLine> CurrentLine { get; set; }
		public NotifyValue<bool> CanAdd { get; set; }
		public NotifyValue<bool> CanDelete { get; set; }
		public NotifyValue<bool> CanPost { get; set; }
		public NotifyValue<bool> CanUnPost { get; set; }
		public NotifyValue<bool> CanEnterLines { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();

			// Permission is read once, so later permission changes do not reach these flags.
			var canWrite = Login.HasWritePermission(PermissionItem.QuarantineDoc);

			// CombineLatest emits only after both status and CurrentLine have produced a value;
			// the result is true only with a selected line, Opened status and write permission.
			var canEdit = Doc.ObservableForProperty(x => x.Value.Status)
				.CombineLatest(CurrentLine, (x, y) => y != null && x.Value == DocStatus.Opened && canWrite);
			canEdit.Subscribe(CanDelete);
			canEdit.Subscribe(CanEnterLines);

			Doc.ObservableForProperty(x => x.Value.Status)
				.Subscribe(x => CanAdd.Value = x.Value == DocStatus.Opened && canWrite);
			Doc.ObservableForProperty(x => x.Value.Status)
				.Select(x => x.Value == DocStatus.Opened && canWrite)
				.Subscribe(CanPost);
			Doc.ObservableForProperty(x => x.Value.Status)
				.Select(x => x.Value == DocStatus.Closed && canWrite)
				.Subscribe(CanUnPost);
		}

		void IBarcodeAware.BarcodeScanned(string barcode)
		{
			// The interface call does not await; ProcessResult handles the returned task.
			BarcodeScanned(barcode).ProcessResult();
		}

		public async Task BarcodeScanned(string barcode)
		{
			// An SGTIN is matched to a stock with positive quantity that is not hidden, is
			// Available and is at the document's address.
			if (SgtinAction.IsMatchSgtin(barcode)) {
				var stock = await Query(s => {
					return Stock.SearchBySgtins(s, barcode)
						.Where(x => x.Quantity > 0 && !x.Hidden && x.Status == StockStatus.Available)
						.Where(x => x.Address.Id == Doc.Value.Address.Id)
						.FirstOrDefault();
				});
				if (stock == null)
					throw new EndUserException("Не удалось обнаружить остаток по КИЗу");
				//проверка на повторное сканирование в другой документ и в рамках одной инвентаризации
				var inventoryProducControl = await CheckSgtinHS(Doc.Value, barcode, stock);
				// A true result from CheckSgtinHS ends the scan without adding anything.
				if (inventoryProducControl)
					return;
				// The scanned code rides on the stock so that GetScanningSgtin can check it after
				// the line exists.
				stock.SgtinBarcodeScanned = barcode;
				await Add(stock);
			} else {
				// Any other barcode only selects an existing line with that barcode; nothing is
				// added if none matches.
				var line = Lines.FirstOrDefault(x => x.Barcode == barcode);
				if (line != null)
					CurrentLine.Value = line;
			}
		}

		protected override void OnDeactivate(bool close)
		{
			// Skips the save while another operation holds IsAsyncOperationInProgress, so two
			// writes do not overlap.
			if (!IsAsyncOperationInProgress)
				Save().LogResult();
			base.OnDeactivate(close);
		}

		public override async Task Load()
		{
			// First throws if no document has this id.
			Doc.Value = await Session(s => s.Query<QuarantineDoc>()
				.Fetch(x => x.Address)
				.FetchMany(x => x.Lines)
				.ThenFetch(x => x.SrcStock)
				.Where(x => x.Id == id)
				.ToList()
				.First());
		}

		public async Task Add()
		{
			await Add(null);
		}

		public async Task Add(Stock srcStock)
		{
			if (IsAsyncOperationInProgress)
				return;

			if (!IsValid(Doc.Value))
				return;

			if (srcStock == null) {
				var search = new StockSearch(Doc.Value.Address);
				await ExecuteAsync(new DialogResult(search, fullScreen: true));
				srcStock = search.CurrentItem.Value;
			}

			// Each source stock gets at most one line; adding it again opens quantity entry in
			// adding mode instead.
			var existingLine = Lines.FirstOrDefault(x => x.SrcStock.Id == srcStock.Id);
			//если такая строка есть сразу переходим к вводу количества
			if (existingLine != null) {
				CurrentLine.Value = existingLine;
				//перед запуском этого метода сохраняли IdScanedSgtin, подставим сгтин в модель еще раз, при открытии формы Marking в модели лучше бы хранить и КИЗ и Id
				existingLine.SrcStock.SgtinBarcodeScanned = srcStock.SgtinBarcodeScanned;
				await EnterLines(true);
				return;
			}

			//отображает информацию о строке и не позволяет ввести количество больше исходного
			var dstStock = srcStock.Clone();
			var edit = new EditStock(dstStock, EditStock.Mode.EditQuantity) { MinQuantity = 1 };
			await ExecuteAsync(new DialogResult(edit));

			//обновляем кол-во товара на складе и помещаем его в карантин
			var (newLine, log, reserveInfo) = Doc.Value.AddLine(srcStock, dstStock.Quantity, "");
			Lines.Add(newLine);

			// The SGTIN is checked before the logs are saved, and GetScanningSgtin clears
			// SgtinBarcodeScanned on the stock.
			var sgtin = await GetScanningSgtin(srcStock, newLine);
			
			await Session(s => {
				//лог сохраняем после запросов
				s.SaveNotNull(log);
				s.SaveNotNull(reserveInfo);
				s.Update(srcStock);
			});

			await Save();
			// Confirm actions for the scanned SGTIN are created only after Save has written the
			// document.
			if (!string.IsNullOrEmpty(sgtin)) {
				await Session(s => {
					SgtinAction.CreateConfirmSgtinActionsForDocLine(s, Doc.Value, newLine, new List<string> { sgtin });
				});
			}
		}

		public Task EnterLines()
		{
			return EnterLines(false);
		}

		public async Task EnterLines(bool adding)
		{
			if (IsAsyncOperationInProgress)
				return;
			if (!CanEnterLines)
				return;
			var line = CurrentLine.Value;
			if (line == null)
				return;
			//отображает доступное количество
			var stock = CurrentLine.Value.SrcStock.Clone();
			if (adding) {
				stock.Quantity += CurrentLine.Value.Quantity;
				stock.ReservedQuantity = CurrentLine.Value.Quantity;
			} else {
				stock.Quantity = CurrentLine.Value.Quantity;
			}
			// Captured before UpdateQuantity changes line.Quantity, so the SGTIN branches below
			// can compare old and new.
			var prevQuanitiy = line.Quantity;
			var edit = new EditStock(stock, EditStock.Mode.EditQuantity) {
				MaxQuantity = CurrentLine.Value.SrcStock.Quantity + CurrentLine.Value.Quantity,
				MinQuantity = 1,
			};
			await ExecuteAsync(new DialogResult(edit));
			var (logs, reserveInfos) = CurrentLine.Value.UpdateQuantity(edit.Stock.Value.Quantity);
			string sgtin = null;
			// Lowering a marked line hides every confirmed SGTIN action for it, and the user is
			// warned only if there were any. Raising it instead checks a pending scanned SGTIN.
			if (line.IsMarking && line.Quantity < prevQuanitiy) {
				var session = await OpenSessionAsync();
				try {
					var sgtinAction = await SgtinAction.HideAllConfirmedForDocLine(session, Doc.Value, line.Id);
					await session.Commit();
					if (sgtinAction.Any()) {
						Manager.Warning($"Вы уменьшили количество у маркированного товара '{line.SrcStock}', и все уже подтвержденные КИЗы были очищены." +
							$"\r\nВам нужно подтвердить КИЗы в форме 'Маркировка' заново!");
					}
				}
				finally {
					if (session != null)
						await session.DisposeAsync();
				}
			} else if (line.IsMarking && line.Quantity > prevQuanitiy) {
				sgtin = await GetScanningSgtin(line.SrcStock, line);
			}
			// The stock update, logs, reserve records and any SGTIN confirmation are written in
			// one session.
			await Session(s => {
				s.Update(CurrentLine.Value.SrcStock);
				s.SaveEach(logs);
				s.SaveEach(reserveInfos);
				if (!string.IsNullOrEmpty(sgtin)) {
					SgtinAction.CreateConfirmSgtinActionsForDocLine(s, Doc.Value, line, new List<string> { sgtin });
				}
			});

			await Save();
			//гарантировано загружаем новые данные из базы
			//нужно для проверки состояния документа используемой в биндинге
			await Session(s => {
				s.Refresh(CurrentLine.Value);
				s.Refresh(Doc.Value);
			});

			//т.к. проводки могут внести изменения мы должны оповестить об этом элемент управления
			//отправляем уведомление по всем public свойствам
			//проперти содержащие сложные типы должны сами реализовать нотификацию
			foreach (var prop in typeof(QuarantineLine).GetProperties().Where(x => x.CanRead && x.CanWrite)) {
				CurrentLine.Value.OnPropertyChanged(prop.Name);
			}
		}

		public async Task Delete()
		{
			if (IsAsyncOperationInProgress)
				return;
			if (!CanDelete)
				return;

			if (!Confirm("Удалить выбранную строку?"))
				return;

			// DeleteLine and the commit share this session, and Lines loses the row before the
			// commit.
			var db = await OpenSessionAsync();
			try {
				await Doc.Value.DeleteLine(Config, db, CurrentLine.Value);
				Lines.Remove(CurrentLine.Value);
				await db.Commit();
			}
			finally {
				if (db != null)
					await db.DisposeAsync();
			}
			await Save();
		}

		public async Task Post()
		{
			if (!CanPost)
				return;
			// Runs marking TryScan on the document before posting.
			await Waybills.Marking.TryScan(this, Doc.Value);
			// TryLockUI2 holds the UI lock until the using block ends, across the reload and the
			// notifications.
			using (TryLockUI2()) {
				await Session(s => {
					// Posting works on a fresh copy loaded by id; only Comment is carried over
					// from the screen.
					var doc = s.Load<QuarantineDoc>(id);
					doc.Comment = Doc.Value.Comment;
					doc.Post(s);
				});
				await Load();
				Notify();
			}
		}

		public async Task UnPost()
		{
			if (!CanUnPost)
				return;
			using (TryLockUI2()) {
				id = await Session(s => {
					var doc = s.Load<QuarantineDoc>(id);
					// The returned document's id becomes the key that the following Load uses.
					return doc.Unpost(s, App, Login).Id;
				});
				Notify();
				await Load();
			}
		}

		/// <summary>
		/// Tells other screens that documents and stock changed; this also triggers this screen's
		/// own Stock subscription.
		/// </summary>
		private void Notify()
		{
			NotifyDbChanged(typeof(QuarantineDoc));
			NotifyDbChanged(typeof(Stock));
		}
		
		public async Task Marking()
		{
			await Dialog(new Waybills.Marking(Doc.Value, false, false), false, true);
		}

		public async Task Save()
		{
			if (Doc.Value == null)
				return;
			// Documents that are not Opened are never written from here.
			if (Doc.Value.Status != DocStatus.Opened)
				return;
			Doc.Value.UpdateStat();
			try {
				// Raising Level marks an operation in progress, so OnDeactivate, Add and
				// EnterLines skip while it runs; finally restores it even on failure.
				IsAsyncOperationInProgress.Level++;
				await Session(s => {
					foreach (var item in Lines) {
						// Stamps every line with the current time before the document is updated.
						item.UpdateDate = SystemTime2.Now();
					}
					s.Update(Doc.Value);
				});
			}
			finally {
				IsAsyncOperationInProgress.Level--;
			}
			NotifyDbChanged(typeof(QuarantineDoc));
		}

		public IEnumerable<IResult> PrintQuarantineAct()
		{
			// The act gets the Doc wrapper and a snapshot array of the current lines.
			return Preview("Акт перемещения в карантин", new QuarantineAct(Doc, Lines.ToArray()));
		}

		/// <summary>
		/// Проверка сканируемого КИЗа
		/// </summary>
		/// <returns>Принятый отсканированный КИЗ или NULL</returns>
		private async Task<string> GetScanningSgtin(Stock stock, BaseLine line)
		{
			// Returns null unless the stock is marked and carries a scanned SGTIN.
			if (stock == null || !stock.IsMarking || string.IsNullOrEmpty(stock.SgtinBarcodeScanned))
				return null;

			var session = await OpenSessionAsync();
			try {
				try {
					await SgtinAction.CheckExistsSgtin(session, Doc.Value, line, stock.SgtinBarcodeScanned, true);
				}
				catch (EndUserException e) {
					Manager.Warning(e.Message);
					stock.SgtinBarcodeScanned = null;
					return null;
				}

				var scanSgtin = stock.SgtinBarcodeScanned;
				// Clearing the scan makes each scanned code used at most once; the session is
				// committed before the code is returned.
				stock.SgtinBarcodeScanned = null;
				await session.Commit();
				return scanSgtin;
			}
			finally {
				if (session != null)
					await session.DisposeAsync();
			}
		}
	}
}
