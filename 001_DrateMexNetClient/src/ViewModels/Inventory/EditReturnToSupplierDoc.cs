/*
 * Edits one return-to-supplier document and its lines. Load fetches the document with its
 * supplier, address, company, lines and their stocks, plus the supplier list. Lines are added
 * through a stock search dialog or by scanning a barcode that matches the SGTIN pattern. Each add,
 * edit or delete writes its stock, log and reserve changes in a session and then calls Save, which
 * persists the document. Permission flags are rebuilt from document status, the current line and
 * write permission. Posting, marking and the print commands all work from Doc.Value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Parts;
using DrateMex.Net.Client.ViewModels.Waybills;
using Common.NHibernate;
using Common.Tools;
using NHibernate;
using NHibernate.Linq;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class EditReturnToSupplierDoc : SlimScreen, IPrintable, IBarcodeAware
	{
		readonly Guid id;

		private EditReturnToSupplierDoc()
		{
			Lines = new ReactiveCollection<ReturnLine>();
			Commands.Add(new PrintCommand("Акт возврата", PrintAct));
			Commands.Add(new PrintCommand("Возврат ярлык", PrintReturnLabel));
			Commands.Add(new PrintCommand("Возврат счет-фактура", PrintReturnInvoice));
			Commands.Add(new PrintCommand("Возврат товарная накладная ТОРГ-12", PrintReturnWaybill));
			Commands.Add(new PrintCommand("Акт о расхождении ТОРГ-2", PrintReturnDivergenceAct));

			// Resets Lines whenever Doc.Value's Lines changes, including when Load replaces
			// Doc.Value, so the grid follows the loaded document.
			Doc.ObservableForProperty(x => x.Value.Lines)
				.Subscribe(x => Lines.Reset(x.Value));
		}

		public EditReturnToSupplierDoc(Guid id) : this()
		{
			this.id = id;
			DisplayName = "Редактирование возврата поставщику";
		}

		public NotifyValue<ReturnDoc> Doc { get; set; }
		public ReactiveCollection<ReturnLine> Lines { get; set; }
		public NotifyValue<ReturnLine> CurrentLine { get; set; }
		public Supplier[] Suppliers { get; set; }
		public NotifyValue<bool> CanAdd { get; set; }
		public NotifyValue<bool> CanDelete { get; set; }
		public NotifyValue<bool> CanEditLine { get; set; }
		public NotifyValue<bool> CanPost { get; set; }
		public NotifyValue<bool> CanRepeatCreate { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();

			var canWrite = Login.HasWritePermission(PermissionItem.ReturnToSupplier);
			// With skipInitial false the current status is emitted at once, so the flags are set
			// before any change happens. The write permission is read only once, here.
			var docObservable = Doc.ObservableForProperty(x => x.Value.Status, false, false);
			// Edit and delete need a selected line, an Opened document and write permission.
			var lineObservable = docObservable.CombineLatest(CurrentLine, (x, y) => y != null
				&& x.Value == DocStatus.Opened
				&& canWrite);
			lineObservable.Subscribe(CanEditLine);
			lineObservable.Subscribe(CanDelete);
			docObservable.Subscribe(x => CanAdd.Value = x.Value == DocStatus.Opened && canWrite);
			docObservable.Select(x => x.Value == DocStatus.Opened && canWrite).Subscribe(CanPost);

			var docLinesObservable = Doc.ObservableForProperty(x => x.Value.Lines, false, false);
			// Repeat creation is offered only for a Closed document that has at least one line
			// with IsMarking set.
			docObservable.CombineLatest(docLinesObservable,
					(x, y) => x.Value == DocStatus.Closed && y.Value.Any(a => a.IsMarking))
				.Subscribe(CanRepeatCreate);
		}

		void IBarcodeAware.BarcodeScanned(string barcode)
			=> ViewModelHelper.ProcessResult(BarcodeScanned(barcode));

		public async Task BarcodeScanned(string barcode)
		{
			// A barcode that is not an SGTIN only selects the first line with the same Barcode and
			// changes no data.
			if (SgtinAction.IsMatchSgtin(barcode))
			{
				var availableStatues = new[] {
					StockStatus.Available,
					StockStatus.Quarantine,
					StockStatus.OnHold };

				// Candidate stocks must have positive quantity, be visible, have one of the three
				// statuses and sit at the document's address.
				var stock = await Query<Stock>(s => {
					var suitableStocks = Stock.SearchBySgtins(s, barcode)
						.Where(x => x.Quantity > 0
							&& !x.Hidden
							&& availableStatues.Contains(x.Status)
						)
						.Where(x => x.Address.Id == Doc.Value.Address.Id);

					// When the document has a non-empty company, only company stock with no
					// supplier qualifies.
					var companyId = Doc.Value.Company?.Id;
					if (companyId != null
						&& companyId != Guid.Empty)
						suitableStocks = suitableStocks
							.Where(x => x.SupplierId == null
								&& x.CompanyId == companyId);

					var supplierId = Doc.Value.Supplier?.Id;
					// The supplier filter applies only when the supplier id is positive.
					if (supplierId is > 0)
						suitableStocks = suitableStocks
							.Where(x => x.SupplierId == supplierId);

					// A waybill id takes precedence over the date range. The end date is
					// inclusive: with EndDate on the 10th, anything before 00:00 on the 11th
					// passes.
					var waybillId = Doc.Value.WaybillId;
					if (waybillId != null)
						suitableStocks = suitableStocks.Where(x => x.WaybillId == Doc.Value.WaybillId);
					else if (Doc.Value.BeginDate != null
						&& Doc.Value.EndDate != null)
						suitableStocks = suitableStocks.Where(x => x.DocumentDate >= Doc.Value.BeginDate
							&& x.DocumentDate < Doc.Value.EndDate.Value.AddDays(1));

					// No ordering is applied, so with several matches the one returned is not
					// fixed.
					return suitableStocks.FirstOrDefault();
				});

				if (stock == null)
					throw new EndUserException("Не удалось обнаружить остаток по КИЗу");

				// When CheckSgtinHS returns true the scan ends without adding a line.
				if (await CheckSgtinHS(Doc.Value, barcode, stock))
					return;

				await Add(stock);
			}
			else
			{
				var line = Lines.FirstOrDefault(x => x.Barcode == barcode);
				if (line != null)
					CurrentLine.Value = line;
			}
		}

		protected override void OnDeactivate(bool close)
		{
			// The save is started but not awaited; its outcome only goes to LogResult.
			if (!IsAsyncOperationInProgress)
			{
				Save().LogResult();
			}
			base.OnDeactivate(close);
		}

		public override async Task Load()
		{
			// First throws if no document has this id.
			Doc.Value = await Session(s =>
				s.Query<ReturnDoc>()
					.Fetch(x => x.Supplier)
					.Fetch(x => x.Address)
					.Fetch(x => x.Company)
					.FetchMany(x => x.Lines)
					.ThenFetch(x => x.Stock)
					.Where(x => x.Id == id)
					.ToList()
					.First());

			Suppliers = await Session(s => s.Query<Supplier>().OrderBy(x => x.Name).ToArray());
		}

		public async Task Add()
		{
			await Add(null);
		}

		public async Task Add(Stock stock)
		{
			if (stock == null) {
				// Without a supplier the search uses general mode and filters by the document's
				// company. With a supplier it searches by supplier id instead. Both searches use
				// the same dates, waybill and statuses.
				var search = Doc.Value.Supplier == null
					? new StockSearch(Doc.Value.Address, "", StockSearch.Mode.General, false) {
						Begin = Doc.Value.BeginDate,
						End = Doc.Value.EndDate,
						WaybillId = Doc.Value.WaybillId,
						CompanyId = Doc.Value.Company?.Id,
						AvailableStatues = new[] {
							StockStatus.Available,
							StockStatus.Quarantine,
							StockStatus.OnHold
						},
					}
					: new StockSearch(Doc.Value.Supplier.Id, Doc.Value.Address) {
						Begin = Doc.Value.BeginDate,
						End = Doc.Value.EndDate,
						WaybillId = Doc.Value.WaybillId,
						AvailableStatues = new[] {
							StockStatus.Available,
							StockStatus.Quarantine,
							StockStatus.OnHold
						},
					};
				await ExecuteAsync(new DialogResult(search, false, true));
				stock = search.CurrentItem.Value;
			}
			// The original quantity is kept because the edit dialog works on this stock; it is the
			// limit for the OnHold check and is restored when that check fails.
			var quantity = stock.Quantity;

			// A stock that is already on a line is not added twice; its line is opened for editing
			// in adding mode instead.
			var line = Lines.FirstOrDefault(x => x.Stock.Id == stock.Id);

			if (line != null) {
				CurrentLine.Value = line;
				await EditLine(true);
				return;
			}

			var edit = new EditStock(stock, EditStock.Mode.EditQuantity);
			edit.Stock.Value.ReservedQuantity = 0;
			edit.MinQuantity = 1;
			await ExecuteAsync(new DialogResult(edit));

			// Counts the visible SGTIN records attached to this stock.
			var hdCount = await Session(s => s.Query<Sgtin>()
				.Where(x => x.StockId == stock.Id && !x.Hidden)
				.Count()
			);

			// For OnHold stock, the requested quantity plus the SGTIN count must not exceed the
			// original quantity. With quantity 10 and 4 SGTINs, at most 6 is accepted; requesting
			// 7 gives 11 > 10 and shows the warning.
			if (stock.Status == StockStatus.OnHold
				&& quantity < edit.Stock.Value.Quantity + hdCount)
			{
				Manager.Warning($"Максимальное количество возвращаемого товара не может превышать {quantity - hdCount} - числа неподтвержденных единиц. " +
					$"В случае необходимости возврата большего количества необходимо создать отдельный документ \"Возврат поставщику\"");
				stock.Quantity = quantity;
				return;
			}

			//нужно перезагрузить остаток чтоб корректно работала проверка к-ва
			stock = await Session(s => s.Query<Stock>().Fetch(x => x.Address).First(x => x.Id == edit.Stock.Value.Id));
			// AddLine returns the new line with a log and reserve record. Either record may be
			// null, hence SaveNotNull. The reloaded stock is updated in the same session.
			var (newLine, log, reserveInfo) = Doc.Value.AddLine(stock, edit.Stock.Value.Quantity);
			await Session(s => {
				s.SaveNotNull(log);
				s.SaveNotNull(reserveInfo);
				s.Update(stock);
			});
			Lines.Add(newLine);
			await Save();
		}

		public async Task Delete()
		{
			// Ignored while another async operation runs, without delete permission, or when no
			// line is selected.
			if (IsAsyncOperationInProgress)
				return;
			if (!CanDelete)
				return;
			var line = CurrentLine.Value;
			if (line == null)
				return;
			// The deletion is committed in its own session before the line leaves the local
			// collection and the document is saved.
			await using (var s = await OpenSessionAsync()) {
				await Doc.Value.DeleteLine(Config, s, line);
				await s.Commit();
			}
			Lines.Remove(line);
			await Save();
		}

		public async Task EditLine(bool adding = false)
		{
			if (!CanEditLine)
				return;

			//нужно загрузить остаток из базы по тому же ключу что используется при поиске для возможности изменить партию
			//из остатков найденных поиском
			var stock = await Session(s => s.Query<Stock>()
				.Fetch(x => x.Address)
				.First(x => x.Id == CurrentLine.Value.Stock.Id));
			var realQuantity = stock.Quantity;
			// When adding, the dialog starts at free stock plus the line's quantity, with the
			// line's quantity shown as reserved. When editing, it starts at the line's own
			// quantity.
			if (adding) {
				stock.Quantity = realQuantity + CurrentLine.Value.Quantity;
				stock.ReservedQuantity = CurrentLine.Value.Quantity;
			}
			else {
				stock.Quantity = CurrentLine.Value.Quantity;
				stock.ReservedQuantity = 0;
			}
			var edit = new EditStock(stock, EditStock.Mode.EditQuantity);
			// The ceiling is free stock plus what the line already holds: with 5 free and a line
			// of 3, up to 8 is allowed.
			edit.MaxQuantity = realQuantity + CurrentLine.Value.Quantity;
			edit.MinQuantity = 1;
			await ExecuteAsync(new DialogResult(edit));

			var hdCount = await Session(s => s.Query<Sgtin>()
				.Where(x => x.StockId == stock.Id && !x.Hidden)
				.Count()
			);

			// Same OnHold limit as in Add, with free stock plus the line quantity as the base.
			if (stock.Status == StockStatus.OnHold
				&& realQuantity + CurrentLine.Value.Quantity < edit.Stock.Value.Quantity + hdCount)
			{
				Manager.Warning($"Максимальное количество возвращаемого товара не может превышать {realQuantity + CurrentLine.Value.Quantity - hdCount} - числа неподтвержденных единиц. " +
					$"В случае необходимости возврата большего количества необходимо создать отдельный документ \"Возврат поставщику\"");
				return;
			}

			// UpdateQuantity returns the logs and reserve records to persist, and the line's stock
			// is updated alongside them.
			var (logs, reserveInfos) = CurrentLine.Value.UpdateQuantity(edit.Stock.Value.Quantity);
			await Session(s => {
				s.SaveEach(logs);
				s.SaveEach(reserveInfos);
				s.Update(CurrentLine.Value.Stock);
			});
			await Save();
		}

		public async Task EnterLine()
		{
			await EditLine();
		}

		void Notify()
		{
			NotifyDbChanged(typeof(ReturnDoc));
			NotifyDbChanged(typeof(Stock));
		}

		public async Task Post()
		{
			if (!CanPost)
				return;

			// A marking scan may produce a quantity correction, and Marking.CanPostReturnDoc can
			// stop posting here.
			var quantityCorrection = await Waybills.Marking.TryScan(this, Doc.Value);
			if (!Waybills.Marking.CanPostReturnDoc)
				return;

			var dlg2 = new FillSupplierPostDateForReturnDoc(Doc.Value);
			await Dialog(dlg2);

			await Sync();
			// Posting reloads the document by id in a fresh session. It copies the edited comment,
			// applies the marking correction and posts with the chosen date; the cast throws if no
			// date was entered.
			using var _ = TryLockUI2();
			await Session(s => {
				var doc = s.Load<ReturnDoc>(id);
				doc.Comment = Doc.Value.Comment;
				doc.UpdateQuantity(s, quantityCorrection);
				doc.Post(s, (DateTime)dlg2.SupplierPostDate.Value);
			});
			Notify();

			// The reminder is shown when any line's stock has KatMark equal to 2.
			if (Doc.Value.Lines.Any(x => x.Stock.KatMark == 2))
				Manager.Warning("Документ проведен. " +
					 "НЕ забудьте отправить информацию о маркированной позиции через ЭДО!");

			// Declining the close reloads the document so the screen shows its posted state.
			if (Confirm("Документ проведен, закрыть документ?")) {
				TryClose();
			}
			else {
				await Load();
			}
		}

		async Task Save()
		{
			// An invalid document is not saved and no error is raised here. UpdateStat recomputes
			// the document's figures before it is written.
			if (!IsValid(Doc.Value))
				return;
			Doc.Value.UpdateStat();
			await Session(s => s.SaveOrUpdate(Doc.Value));
			Notify();
		}

		public async Task PrintAct()
		{
			await PreviewAsync(new ReturnToSuppliersActDocument(Lines.ToArray(), Doc.Value, Settings) { Name = "Акт возврата" });
		}

		public async Task PrintReturnLabel()
		{
			await PreviewAsync(new ReturnLabel(Doc.Value, Settings) { Name = "Возврат ярлык" });
		}

		public async Task PrintReturnInvoice()
		{
			await PreviewAsync(new ReturnInvoice(Doc.Value, Settings) { Name = "Возврат счет-фактура" });
		}

		public async Task PrintReturnWaybill()
		{
			var printSettings = new Torg12Document<ReturnDoc>(Doc.Value, Doc.Value.Lines.Cast<ITorg12Line>().ToList(), Settings, Login) {
				Name = "Товарная накладная ТОРГ-12"
			};
			// The recipient and payer are both the supplier's full name, or SupplierName when
			// there is no supplier, followed by the supplier's address. Reason joins the distinct
			// non-empty waybill numbers of the lines' stocks.
			var torg12 = (Torg12Settings)printSettings.Settings;
			var supplier = Doc.Value.Supplier != null ? Doc.Value.Supplier.FullName : Doc.Value.SupplierName;
			torg12.To = supplier + " " + Doc.Value.Supplier?.Address;
			torg12.Payer = supplier + " " + Doc.Value.Supplier?.Address;
			torg12.Reason = Doc.Value.Lines
				.Select(x => x.Stock.WaybillNumber)
				.Where(x => !string.IsNullOrEmpty(x))
				.Distinct()
				.Implode();

			await PreviewAsync(printSettings);
		}

		public async Task PrintReturnDivergenceAct()
		{
			await PreviewAsync(new ReturnDivergenceAct(Doc.Value, Settings) { Name = "Акт о расхождении ТОРГ-2" });
		}

		public async Task Marking()
		{
			// Documents with an HsDocumentId skip the marking dialog with a warning.
			if (Doc.Value.HsDocumentId.HasValue)
			{
				Manager.Warning("Для документов возврата, созданных на основании 605 уведомления ИС Честный знак, подтверждать КИЗ не требуется!");
				return;
			}
			await Dialog(new Marking(Doc.Value, false, !CanPost), false, true);
		}

		public async Task RepeatCreate()
		{
			// The screen closes after the dialog whatever its outcome.
			await Dialog(new CreateReturnToSupplierReapeat(Doc.Value, GQLServiceClient));
			TryClose();
		}
	}
}
