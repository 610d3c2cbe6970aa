/*
 * Edits one inventory count document: it loads the document with its lines and stock rows, fills
 * lines from stock, adds lines from the catalog, counts scanned barcodes and posts the result.
 * Reactive pipelines tie the parts together. Changes to the document's lines and to the search
 * text rebuild the filtered, sorted Lines collection. Document status, write permission and the
 * owning program copy drive the Can* flags. A change of the current line triggers deferred
 * validation of the last edited marked line. Save persists an opened document and runs on
 * deactivation, and Post saves, confirms or requests marking codes, and then posts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows;
using DrateMex.Net.Client.Config;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Inventory.Cashbox;
using DrateMex.Net.Client.ViewModels.Waybills;
using Common.NHibernate;
using Common.Tools;
using NHibernate;
using NHibernate.Linq;
using Ookii.Dialogs.Wpf;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class EditInventoryDoc2 : SlimScreen, IPrintable, IBarcodeAware
	{
		/// <summary>
		/// Sets up a placeholder document with an empty Id, which Load later treats as the sign of
		/// a first load. It also registers the four print forms and the partial inventory command,
		/// and wires the reactive pipelines.
		/// </summary>
		private EditInventoryDoc2()
		{
			DisplayName = "Редактирование документа Инвентаризация";
			Doc.Value = new Inventory2Doc();
			SelectedLines = new List<Inventory2Line>();
			IsView = true;
			Lines = new ReactiveCollection<Inventory2Line>();
			Commands.Add(new PrintCommand("Инвентаризационная опись ТМЦ", PrintInventoryRegister));
			Commands.Add(new PrintCommand("Сличительная ведомость", PrintInventoryCollationStatement));
			Commands.Add(new PrintCommand("Акт об излишках", PrintInventoryAct));
			Commands.Add(new PrintCommand("Акт списания", PrintAct));
			// The shell's print menu offers the same forms.
			foreach (var command in Commands.OfType<PrintCommand>())
				PrintMenuItems.Add(command);
			// The partial inventory command is enabled by the same CanSearch flag that Search
			// checks.
			Commands.Add(new NamedCommand("Частичная инвентаризация", Search, CanSearch));

			// Either a reassignment of the document's lines or a new search term triggers a
			// rebuild after the input timeout. The filter keeps lines whose Product or Barcode
			// contains the term, ignoring case, so the term "asp" keeps "Aspirin". The result is
			// sorted by product and reset into Lines.
			Observable.Merge<object>(Doc.ObservableForProperty(x => x.Value.Lines), SearchText)
				.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.Select(_ => {
					var term = SearchText.Value;
					var data = Doc.Value?.Lines;
					if (!String.IsNullOrEmpty(term) && data != null)
						data = data.Where(l => l.Product.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0
							|| l.Barcode?.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0)
							.ToList();

					return data.OrderBy(i => i.Product);
				})
				.Subscribe(x => CollectionHelper.Reset(Lines, x));

			// Edits of the current line's counted quantity recompute the document totals once
			// typing pauses.
			CurrentLine.ObservableForProperty(x => x.Value.FactQuantity)
				.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.Subscribe(x => Doc.Value.UpdateStat());

			// Validation is deferred until the user moves to another line. The _updateLine flag
			// blocks re-entry, because ValidateLine and ScrollLineViewFirstRow set CurrentLine,
			// which fires this subscription again.
			CurrentLine.Throttle(Consts.ScrollLoadTimeout, UiScheduler)
				.Subscribe(async x => {
					if (_updateLine) {
						return;
					}

					if (_lastEditedLine != null && CurrentLine.Value != _lastEditedLine) {
						try {
							_updateLine = true;
							// ValidateLine returns the line to focus next: either the newly
							// selected line or the edited line the user chose to return to.
							ScrollLineViewFirstRow(await ValidateLine(_lastEditedLine, x));
							if (_lastEditedLine != null) {
								UpdateLine(_lastEditedLine);
							}
						}
						finally {
							_updateLine = false;
						}
					}

					// The edited line is forgotten after validation, so the same edit is not
					// validated twice.
					_lastEditedLine = null;
				});
		}

		public EditInventoryDoc2(Guid id) : this()
		{
			this.id = id;
		}

		/// <summary>
		/// Identifies the document that Load fetches.
		/// </summary>
		private Guid id;

		public NotifyValue<string> SearchText { get; set; }

		public NotifyValue<Inventory2Doc> Doc { get; set; }
		public ReactiveCollection<Inventory2Line> Lines { get; set; }
		public List<Inventory2Line> SelectedLines { get; set; }

		public NotifyValue<Inventory2Line> CurrentLine { get; set; }
		public NotifyValue<bool> CanFill { get; set; }
		public NotifyValue<bool> CanAddFromCatalog { get; set; }
		public NotifyValue<bool> CanSearch { get; set; }
		public NotifyValue<bool> CanMarking { get; set; }
		public NotifyValue<bool> CanDelete { get; set; }
		public NotifyValue<bool> CanDeleteBlock { get; set; }
		public NotifyValue<bool> CanFillFactQuantity { get; set; }
		public NotifyValue<bool> CanPost { get; set; }
		public NotifyValue<bool> CanEdit { get; set; }
		public NotifyValue<decimal?> fact { get; set; }
		public NotifyValue<bool> CanShowSurplus { get; set; }
		public NotifyValue<bool> CanShowDeficit { get; set; }
		public NotifyValue<bool> IsExistStorageShelfs { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();

			// Stock changes elsewhere in the program refresh the stock figures of the lines, and
			// the subscription is disposed when the screen closes.
			OnCloseDisposable.Add(Bus.Listen<DbChangedMessage>()
				  .Where(x => x.Type == typeof(Stock))
				  .Subscribe(_ => RxQuery(s => Doc.Value.UpdateStock(s, true))));

			var canWrite = Login.HasWritePermission(PermissionItem.InventoryDoc2);
			var hasDoc = Doc.ObservableForProperty(x => x.Value.UserId, false, false);
			// Editing is allowed only while the document is Opened, the user has write permission,
			// and the document's UserId equals this program copy's App.Id.
			var changeAvailable = Doc.ObservableForProperty(x => x.Value.Status).CombineLatest(hasDoc, (x, y) => x.Value == DocStatus.Opened
				& canWrite
				& y.Value == App.Id);

			// CanFill is true only while editing is allowed and no line has a counted quantity
			// above zero. It is re-evaluated on counted-quantity edits and on collection changes.
			changeAvailable.CombineLatest(CurrentLine.ObservableForProperty(z => z.Value.FactQuantity)
				.Select(x => true)
				.Merge(Lines.Changed.Select(x => true)),
				(x, _) => {
					if (!x) {
						return false;
					}

					return Lines?.Any(y => y.FactQuantity > 0) == false;
				})
				.Subscribe(CanFill);
			changeAvailable.Subscribe(CanAddFromCatalog);
			changeAvailable.Subscribe(CanSearch);

			// Editing a line also requires a current line.
			changeAvailable.CombineLatest(CurrentLine, (x, y) => x && y != null).Subscribe(CanEdit);

			// Lines is the filtered view, so a search that hides every line also disables delete,
			// post and fill fact quantity.
			var linesAvailable = changeAvailable.CombineLatest(Lines.Changed, (x, _) => {
				if (!x) {
					return false;
				}

				return Lines?.Any() == true;
			});

			// CanMarking ignores edit rights, because Marking opens the dialog read-only when
			// editing is not allowed.
			Lines.Changed
				.Select(x => {
					return Lines?.Any() == true;
				})
				.Subscribe(CanMarking);

			linesAvailable.Subscribe(CanDelete);
			linesAvailable.Subscribe(CanDeleteBlock);
			linesAvailable.Subscribe(CanPost);
			linesAvailable.Subscribe(CanFillFactQuantity);

			// The surplus and deficit buttons are enabled only when the matching sum is non-zero,
			// and a null sum counts as zero.
			Doc.ObservableForProperty(x => x.Value.SurplusSum).Throttle(Consts.FilterUpdateTimeout, UiScheduler)
				.Subscribe(x => {
					CanShowSurplus.Value = x.Value.GetValueOrDefault() != 0;
				});
			Doc.ObservableForProperty(x => x.Value.DeficitSum).Throttle(Consts.FilterUpdateTimeout, UiScheduler)
				.Subscribe(x => {
					CanShowDeficit.Value = x.Value.GetValueOrDefault() != 0;
				});
		}

		protected override void OnDeactivate(bool close)
		{
			// Leaving the screen saves unless an async operation is still running.
			if (!IsAsyncOperationInProgress) {
				Save().LogResult();
			}
			base.OnDeactivate(close);
		}

		public override async Task Load()
		{
			// Eagerly fetches the address, the lines and each line's stock. First throws if no
			// document has this id.
			var doc = await Session(s => s.Query<Inventory2Doc>()
				.Fetch(x => x.Address)
				.FetchMany(x => x.Lines)
					.ThenFetch(x => x.Stock)
				.Where(x => x.Id == id)
				.ToList()
				.First());

			//в новой версии более не сохраняем строки с пустыми количествами
			var delList = doc.Lines.Where(x => x.FactQuantity == 0 && x.Quantity == 0).ToList();
			// The lines are removed in memory, so the filter pipeline never shows rows where both
			// quantities are zero.
			delList.Each(x => doc.Lines.Remove(x));

			var hasAdjust = false;

			// Stock adjustment runs only on the first load, while Doc still holds the placeholder.
			// Reloads after AddStocks or Post skip it.
			if (Doc.Value.Id == Guid.Empty) {
				hasAdjust = await Query(s => doc.UpdateStock(s, false));
			}

			Doc.Value = doc;
			if (hasAdjust) {
				Manager.Notify("Выполнена корректировка значений в соответствии с последними изменениями по остаткам.");
			}

			// Records whether the address has visible storage shelves, and Search passes this to
			// the stock search dialog.
			IsExistStorageShelfs.Value = await Session(s => s.Query<StorageShelf>().Fetch(x => x.Address)
				.Any(x => x.Address.Id == Doc.Value.Address.Id && !x.Hidden));
		}

		private void UpdateLine(Inventory2Line line)
		{
			if (line == null) {
				return;
			}

			// Raises a change for every read-write property, so bindings re-read values that
			// changed outside them, for example after a session Refresh.
			foreach (var property in typeof(Inventory2Line).GetProperties().Where(x => x.CanRead && x.CanWrite)) {
				line.OnPropertyChanged(property.Name);
			}
		}

		private void UpdateLines()
		{
			if (Doc.HasValue) {
				// Raising "Lines" on the document re-runs the filter pipeline in the constructor,
				// which rebuilds the visible collection.
				Doc.Value.OnPropertyChanged("Lines");
			}
		}

		/// <summary>
		/// Deletes stock rows that were created for lines and are still empty and unreserved. It
		/// then clears the lines and adds every eligible stock row at the address as a
		/// whole-address inventory.
		/// </summary>
		public async Task Fill()
		{
			await Session(s => {
				foreach (var line in Doc.Value.Lines) {
					var stock = line.Stock;
					if (stock != null && line.StockIsNew && stock.Quantity == 0 && stock.ReservedQuantity == 0) {
						s.Delete(stock);
					}
				}
			});

			Doc.Value.Lines.Clear();
			var stocks = await Query(LoadStocks);

			await AddStocks(stocks, Inventory2Type.Whole);
		}

		private async Task AddStocks(List<Stock> stocks, Inventory2Type type)
		{
			// Stock rows that already have a line are skipped by Id, and new lines start with a
			// counted quantity of zero.
			var exists = new HashSet<Guid?>(Doc.Value.Lines.Select(x => x.Stock?.Id));
			foreach (var stock in stocks) {
				if (exists.Contains(stock.Id)) {
					continue;
				}

				var line = new Inventory2Line(Doc, stock, 0, false);
				Doc.Value.Lines.Add(line);
			}
			// The inventory type changes only when stocks were supplied, so an empty selection
			// keeps the current type.
			if (stocks.Count > 0) {
				Doc.Value.Type = type;
			}
			// Saving and then reloading brings the new lines back with their stock fetched, and
			// removes lines whose quantities are both zero.
			await Save();
			await Load();
		}

		private async Task AddStocksForPartialInventory(List<Stock> stocks, StockSearch dialog)
		{
			// The chosen grouping becomes the inventory type, and DeleteBlock later uses that type
			// to decide how lines form a block.
			var type = dialog.GroupBy.Value switch {
				StockSearch.Grouping.Product => Inventory2Type.PartialProduct,
				StockSearch.Grouping.Seria => Inventory2Type.PartialSeria,
				StockSearch.Grouping.Alphabet => Inventory2Type.PartialAlphabet,
				StockSearch.Grouping.StorageShelf => Inventory2Type.PartialStorageShelf,
				_ => Inventory2Type.PartialOther
			};

			await AddStocks(stocks, type);
		}

		public void FillFactQuantity()
		{
			// Posted documents are left unchanged. Each counted quantity is then set to the book
			// quantity after the user confirms.
			if (Doc.Value?.IsNotPosted == false)
				return;

			var res = Confirm("Вы действительно хотите заполнить столбец \"Кол-во факт\" фактическими остатками?");
			if (!res)
				return;

			foreach (var item in Doc.Value.Lines) {
				item.FactQuantity = item.Quantity;
			}
			UpdateLines();
		}

		public async Task AddFromCatalog()
		{
			// The catalog dialog requires a retail cost and a check of the vitally important flag.
			// The built line is added both to the document and to the visible list, and then
			// saved.
			var dlg = new AddWaybillLineFromCatalog(false) {
				RetailCostRequired = true,
				CheckVitallyImportantRequired = true
			};
			await ExecuteAsync(new DialogResult(dlg));

			var line = await AddLine(dlg);

			Doc.Value.Lines.Add(line);
			Lines.Add(line);
			await Session(s => s.Save(line));
			UpdateLines();
		}

		public async Task Search()
		{
			if (!CanSearch) {
				return;
			}

			// The search dialog is limited to the document's address and to the Available,
			// Quarantine and OnHold statuses. The chosen stocks come back through
			// AddStocksForPartialInventory.
			var dialog = new StockSearch(Doc.Value.Address, "", StockSearch.Mode.Inventory, IsExistStorageShelfs.Value, AddStocksForPartialInventory) {
				AvailableStatues = new[] { StockStatus.Available, StockStatus.Quarantine, StockStatus.OnHold }
			};
			await Dialog(dialog, false, true);
		}

		void IBarcodeAware.BarcodeScanned(string barcode)
		{
			// The scanner path goes through the async overload, and its outcome is handled by
			// ProcessResult.
			BarcodeScanned(barcode).ProcessResult();
		}

		/// <summary>
		/// A marking code must match available stock with a positive quantity at this address.
		/// CheckSgtinHS can handle the scan completely, and in that case nothing is counted.
		/// </summary>
		public async Task BarcodeScanned(string barcode)
		{
			Stock stock;

			// Для маркированного товара применяем специальную логику
			if (SgtinAction.IsMatchSgtin(barcode)) {
				stock = await Query(s => Stock.SearchBySgtins(s, barcode)
					.Where(x => x.Quantity > 0 && !x.Hidden && x.Status == StockStatus.Available)
					.Where(x => x.Address.Id == Doc.Value.Address.Id)
					.FirstOrDefault());

				if (stock == null) {
					throw new EndUserException("Не удалось обнаружить остаток по КИЗу");
				}

				var markingInventoryMixed = await CheckSgtinHS(Doc.Value, barcode, stock);
				if (markingInventoryMixed) {
					return;
				}
			}
			// A line is matched first by its own barcode. If none matches, custom barcodes at the
			// address are tried by catalog, and then product EAN13 barcodes by product.
			var lines = Doc.Value.Lines.Where(x => x.Barcode == barcode).ToArray();

			if (lines.Length == 0) {
				var lineIds = await Query(s => s.Query<CustomBarcode>().Where(x => x.Address == Doc.Value.Address && x.Barcode == barcode)
					.Join(s.Query<Inventory2Line>(), x => x.CatalogGuidId, x => x.CatalogGuidId, (customBarcode, lines) => new { customBarcode, lines })
					.Where(x => x.lines != null && x.lines.Doc.Id == Doc.Value.Id && !x.customBarcode.Hidden)
					.Select(x => x.lines.Id)
					.Distinct()
					.ToArray());
				if (lineIds.Length == 0) {
					// EAN13 is compared as text against the scanned string.
					lineIds = await Query(s => s.Query<BarcodeProducts>().Fetch(x => x.Product).Join(s.Query<Inventory2Line>(), x => x.Product.GuidId, x => x.ProductGuidId, (barcodeProduct, lines) => new { barcodeProduct, lines })
						.Where(x => x.lines != null && x.lines.Doc.Id == Doc.Value.Id)
						.Where(x => x.barcodeProduct.EAN13.ToString() == barcode)
						.Select(x => x.lines.Id)
						.Distinct()
						.ToArray());
				}
				lines = Doc.Value.Lines.Where(x => lineIds.Contains(x.Id)).ToArray();
			}

			var stocks = lines.Where(x => x != null).Select(x => x.Stock).ToArray();

			// When several lines match, the user picks a stock row, and only lines with that stock
			// are kept.
			if (lines.Length > 1) {
				var dialog = new SelectStock(stocks);
				await Dialog(dialog, false, false);
				lines = lines.Where(x => x.Stock == dialog.CurrentItem.Value).ToArray();
			}

			var line = lines.FirstOrDefault();
			if (line != null) {
				// Инкрементируем количество в строке инвентаризации
				if (line.IsMarking && line.FactQuantity == line.Quantity) {
					Manager.Warning("Увеличения количества маркированного товара запрещено!");
					return;
				}
				line.FactQuantity++;
				ScrollLineViewFirstRow(line);
			}
		}

		private void ScrollLineViewFirstRow(Inventory2Line line)
		{
			// Finds the grid named Lines in the view. Scrolling to the end first makes
			// ScrollIntoView move upward to the row.
			var dataGrid = ((System.Windows.Controls.UserControl)this.GetView())?.Descendants<DataGrid2>()?.FirstOrDefault(x => x.Name == "Lines");
			dataGrid?.TryScrollToEnd();
			dataGrid?.ScrollIntoView(line);

			// Setting CurrentLine also reaches the deferred validation subscription, which
			// _updateLine guards when the call comes from there.
			CurrentLine.Value = line;
			UpdateLine(line);
		}

		/// <summary>
		/// возвращает сгенерированый Inventory2Line
		/// </summary>
		private async Task<Inventory2Line> AddLine(AddWaybillLineFromCatalog dlg)
		{
			// Prices follow from whichever costs were entered. Example without the vitally
			// important flag: supplier cost 110, NDS 10, markup 20 gives 100 without NDS and a
			// retail cost of 110 + 100 × 20/100 × 1.1 = 132.
			var product = dlg.CurrentProduct.Value;
			var catalog = await Query(s => s.Query<Catalog>().First(x => x.GuidId == product.Catalog.GuidId));
			var supplierCost = dlg.SupplierCost.Value;
			var producerCostWithoutNds = dlg.ProducerCostWithoutNds.Value;
			var nds = dlg.Nds.Value;
			var retailCost = dlg.RetailCost.Value;
			// The dialog quantity is cast to int, so any fraction is dropped.
			var line = Doc.Value.AddLine(product, catalog, dlg.CurrentProducer.Value, (int)dlg.Quantity, dlg.RetailCost);
			line.Nds = nds;
			if (catalog.VitallyImportant) {
				line.ProducerCost = producerCostWithoutNds;
			}

			var type = line.GetMarkupType();
			// First throws if no markup of this type is set for the address.
			var markup = Settings.Value.Markups
				.First(x => x.Address.Id == Doc.Value.Address.Id && x.Type == type);

			if (retailCost == null) {
				line.SupplierCost = supplierCost;
				line.SupplierCostWithoutNds = NullableHelper.Round(supplierCost * 100 / (100 + nds), 2);
				// Multiplication binds before addition, so the markup with NDS is applied only to
				// the base cost and added to the supplier cost. Vitally important goods use the
				// producer cost as that base.
				line.RetailCost = NullableHelper.Round(line.SupplierCost + (catalog.VitallyImportant ? line.ProducerCost : line.SupplierCostWithoutNds)
					* markup.Markup / 100 * (1 + nds / 100m), 2);
			}
			else if (supplierCost == null) {
				// Works backward from the retail cost with 80% of the markup. A retail cost of 132
				// with NDS 10 and markup 20 gives 120 / 1.16, about 103.45, without NDS.
				line.SupplierCostWithoutNds = NullableHelper.Round(retailCost * 100 / (100 + nds) / (1 + markup.Markup * 0.8m / 100), 2);
				line.SupplierCost = NullableHelper.Round(line.SupplierCostWithoutNds * (100 + nds) / 100, 2);
				line.RetailCost = retailCost;
			}
			else {
				line.SupplierCost = supplierCost;
				line.SupplierCostWithoutNds = NullableHelper.Round(supplierCost * 100 / (100 + nds), 2);
				line.RetailCost = retailCost;
			}
			return line;
		}

		public Task EnterLine()
		{
			return Edit();
		}

		/// <summary>
		/// The line is saved first because the edit dialog loads it by Id. Afterwards the line and
		/// the document are refreshed from the database, and the line is queued for validation on
		/// the next line change.
		/// </summary>
		public async Task Edit()
		{
			if (!CanEdit.Value) {
				return;
			}

			await Session(s => {
				s.SaveOrUpdate(CurrentLine.Value);
				return;
			});

			var dialog = new EditInventory2Line(CurrentLine.Value.Id);
			await ExecuteAsync(new DialogResult(dialog));

			await Session(s => {
				s.Refresh(CurrentLine.Value);
				s.Refresh(Doc.Value);
			});

			UpdateFactQuantity(CurrentLine.Value);
			UpdateLine(CurrentLine.Value);
		}

		public async Task Delete()
		{
			if (!CanDelete) {
				return;
			}

			// The prompt wording depends on whether more than one line is selected.
			var confirm = SelectedLines.Count() > 1 ? "Удалить выбранные строки?" : "Удалить выбранную строку?";

			if (Doc.Value?.IsNotPosted == false)
				return;

			var res = Confirm(confirm);
			if (!res)
				return;

			// The selection is copied with ToArray before removal, because removing lines can
			// change the selected list.
			SelectedLines
				.ToArray()
				.Each(x => {
					Doc.Value.Lines.Remove(x);
					Lines.Remove(x);
				});
			UpdateLines();
			await Save();
		}

		public async Task DeleteBlock()
		{
			if (!CanDelete) {
				return;
			}

			var selected = SelectedLines.FirstOrDefault();

			if (selected == null) {
				return;
			}

			var remove = new List<Inventory2Line>();
			var groupName = "";

			// Builds the block that holds the selected line from the visible lines, keyed by the
			// inventory type. For the other types no block is built, so the confirmed removal does
			// nothing.
			switch (Doc.Value.Type) {
				case Inventory2Type.PartialProduct:
					var group = Lines.GroupBy(x => x.Product).FirstOrDefault(x => x.Any(y => y == selected));
					groupName = group.Key;
					remove.AddRange(group);
					break;
				case Inventory2Type.PartialSeria:
					var groupSerial = Lines.GroupBy(x => x.SerialNumber)
						.FirstOrDefault(x => x.Any(y => y == selected));
					groupName = groupSerial.Key;
					remove.AddRange(groupSerial);
					break;
				case Inventory2Type.PartialAlphabet:
					var groupAlphabet = Lines.GroupBy(x => x.AlphabetIndex)
						.FirstOrDefault(x => x.Any(y => y == selected));
					// AlphabetIndex is not a string key, so it is converted for the prompt.
					groupName = groupAlphabet.Key.ToString();
					remove.AddRange(groupAlphabet);
					break;
				case Inventory2Type.PartialStorageShelf:
					var groupStorageShelf = Lines.GroupBy(x => x.StorageShelf)
						.FirstOrDefault(x => x.Any(y => y == selected));
					groupName = groupStorageShelf.Key;
					remove.AddRange(groupStorageShelf);
					break;
			}

			if (Doc.Value?.IsNotPosted == false)
				return;

			var confirm = Confirm("Вы действительно хотите удалить блок: " + groupName + "?");
			if (!confirm)
				return;

			Doc.Value.Lines.RemoveEach(remove);
			Lines.RemoveEach(remove);

			UpdateLines();
			await Save();
		}

		public async Task Post()
		{
			if (!CanPost) {
				return;
			}

			// Only the program copy that created the document may post it.
			if (Doc.Value.UserId != App.Id) {
				Manager.Error($"Провести документ инвентаризации можно только в копии программы, в которой создан документ '{Doc.Value.UserId}'");
				return;
			}

			if (!Inventory2Doc.Validate(this, Doc.Value)) {
				return;
			}

			await Save();

			// Fully counted marked lines get confirmation actions for as many of their codes as
			// the stock quantity. With a quantity of 3, the first 3 codes are used, all in one
			// committed session.
			var markingLines = Doc.Value.Lines.Where(x => x.IsMarking
				&& x.FactQuantity == x.Quantity)
				.ToList();

			if (markingLines.Any()) {
				await using (var markingSession = await OpenSessionAsync()) {
					foreach (var line in markingLines) {
						var sgtins = await Models.HonestSign.StginExt.GetSgtins(line.Stock, markingSession);
						var linesIds = sgtins.Take((int)line.Stock.Quantity).Select(x => x.Code).ToList();

						await SgtinAction.CreateConfirmSgtinActionsForDocLine(markingSession, Doc.Value, line, linesIds);
					}
					await markingSession.Commit();
				}
			}

			// Partly counted packed marked lines need their remaining codes scanned. If the user
			// declines, or codes are still missing after scanning, posting stops.
			var needScanLines = Doc.Value.Lines.Where(x => x.IsMarking && x.FactQuantity < x.Quantity && !x.IsUnpacked);

			if (needScanLines != null
				&& await Waybills.Marking.IsNeedScan(this, Doc.Value, MarkingCheckMode.Mix, needScanLines)) {
				var dialogResult = Manager.ShowMessageBox("Требуется подтверждение КИЗ по ряду позиций! \r\nПерейти к сканированию?",
					"DrateMex.Net: Внимание", MessageBoxButton.YesNo, MessageBoxImage.Warning);
				if (dialogResult == MessageBoxResult.No) {
					return;
				}

				await Waybills.Marking.TryScan(this, Doc.Value, needScanLines);

				if (await Waybills.Marking.IsNeedScan(this, Doc.Value, MarkingCheckMode.Mix, needScanLines)) {
					Manager.Warning("Не все КИЗ были отсканированы. Документ не будет проведен.");
					return;
				}
			}

			// Unpacked marked lines counted as zero get confirmation actions for their codes, up
			// to the stock quantity.
			var unpackedLines = Doc.Value.Lines.Where(x => x.IsMarking
				&& x.FactQuantity == 0
				&& x.IsUnpacked);

			if (unpackedLines.Any()) {
				await using (var session = await OpenSessionAsync()) {
					foreach (var line in unpackedLines) {
						var sgtins = await Models.HonestSign.StginExt.GetSgtins(line.Stock, session);
						var codes = sgtins.Take((int)line.Stock.Quantity).Select(x => x.Code).ToList();

						if (codes.Any()) {
							await SgtinAction.CreateConfirmSgtinActionsForDocLine(session, Doc.Value, line, codes);
						}
					}

					await session.Commit();
				}
			}

			// Posting runs on a freshly loaded document with the UI locked. A true result means a
			// write-off for the marking system was created for reduced marked stock.
			using (TryLockUI2()) {
				var markingInventoryMixed = await Session(s => {
					var doc = s.Load<Inventory2Doc>(Doc.Value.Id);
					return doc.Post(s, Login);
				});
				if (markingInventoryMixed) {
					Manager.Warning("Был сформирован документ списания КИЗ на маркированные товары для ИС Честный знак, по которым были уменьшены остатки.");
				}
				if (Confirm("Документ проведен, закрыть документ?")) {
					TryClose();
				}
				else {
					await Load();
				}
			}
		}

		public async Task Save()
		{
			// Only an opened document is saved. Totals are recomputed, the visible lines get a new
			// UpdateDate, and other screens are notified through a DbChanged message.
			if (Doc.Value == null) {
				return;
			}

			if (Doc.Value.Status != DocStatus.Opened) {
				return;
			}

			using (TryLockUI2()) {
				Doc.Value.UpdateStat();
				await Session(s => {
					foreach (var line in Lines) {
						line.UpdateDate = SystemTime2.Now();
					}

					s.Update(Doc.Value);
					return;
				});

				NotifyDbChanged(typeof(Inventory2Doc));
			}
		}

		public Task PrintInventoryRegister()
		{
			// Prints the rows as the grid shows them when the view is available, and falls back to
			// Lines otherwise.
			var doc = (Inventory2Doc)Doc;
			var lines = GetItemsFromView<Inventory2Line>("Lines");
			lines = lines ?? Lines;

			return PreviewAsync(new InventoryRegisterDocument(doc, lines),
				"Инвентаризационная опись ТМЦ");
		}

		public Task PrintInventoryCollationStatement()
		{
			// The collation statement lists only lines whose counted and book quantities differ.
			return PreviewAsync(new InventoryCollationStatementDocument((Inventory2Doc)Doc, Lines.Where(x => x.DifferenceQuantity != 0).ToList()), "Сличительная ведомость");
		}

		public Task PrintInventoryAct()
		{
			var settings = Settings.Value;
			var doc = Doc.Value;
			// A positive difference marks a surplus line.
			var positive = Lines.Where(x => x.DifferenceQuantity > 0).ToArray();
			return PreviewAsync(new InventoryActDocument(settings, doc, positive), "Акт об излишках");
		}

		public Task PrintAct()
		{
			var settings = Settings.Value;
			var doc = Doc.Value;
			// A negative difference marks a shortage line, and these lines go into the write-off
			// act.
			var negative = Lines.Where(x => x.DifferenceQuantity < 0).ToArray();
			return PreviewAsync(new WriteoffActDocument(settings, doc, negative), "Акт списания");
		}

		PrintResult IPrintable.Print()
		{
			return null;
		}

		public async Task ShowSurplus()
		{
			await ExecuteAsync(new DialogResult(new Inventory2Detail(Doc.Value, true)));
		}

		public async Task ShowDeficit()
		{
			await ExecuteAsync(new DialogResult(new Inventory2Detail(Doc.Value, false)));
		}

		/// <summary>
		/// Non-marked lines pass unchanged. For marked lines, a count is rejected above the book
		/// quantity when Multiplicity is 1, and above Multiplicity otherwise: with Multiplicity 10,
		/// a count of 12 is reset.
		/// </summary>
		public async Task<Inventory2Line> ValidateLine(Inventory2Line prevLine, Inventory2Line newLine)
		{
			if (prevLine == null || !prevLine.IsMarking) {
				return newLine;
			}

			// Если пользователь увеличил количество больше чем в остатке - сбрасываем фактическое количество в исходную.
			if ((prevLine.Multiplicity == 1 && prevLine.FactQuantity > prevLine.Quantity)
				|| (prevLine.Multiplicity > 1 && prevLine.FactQuantity > prevLine.Multiplicity)) {
				var message = "Увеличения количества маркированного товара - запрещено! Изменение для позиции '" + prevLine.Product + "' не сохранены!";
				using (var buttons = new TaskDialog {
					WindowTitle = "DrateMex.Net: Внимание",
					MainInstruction = message,
					MainIcon = TaskDialogIcon.Warning
				}) {
					var continueButton = new TaskDialogButton("Продолжить");
					var returntoButton = new TaskDialogButton("Вернутся к строке");

					buttons.Buttons.Add(continueButton);
					buttons.Buttons.Add(returntoButton);

					// The count is reset before the dialog opens, so it reverts whichever button
					// is chosen. "Return to line" refocuses the edited line.
					prevLine.FactQuantity = prevLine.Quantity;

					if (Manager.ShowDialog(buttons) == returntoButton) {
						return prevLine;
					}
					return newLine;
				}
			}

			await Session(s => s.Update(prevLine));

			// Если строку очистили или пользователь не уменьшал ее количество - отмена подтверждения будет не к чему
			// А если строка целиком непакованная - она у нас и не подтверждена
			if (prevLine.FactQuantity == 0 || prevLine.FactQuantity == prevLine.Quantity || prevLine.IsUnpacked) {
				return newLine;
			}

			// A lowered count invalidates earlier confirmations. All confirmed code actions for
			// the line are unconfirmed and committed, and the user may then scan the remaining
			// codes.
			await using (var session = await OpenSessionAsync()) {
				var sgtinActions = await SgtinAction.LoadSgtinActions(session, prevLine)
					.Where(x => x.Confirmed).ToList();

				foreach (var actiton in sgtinActions) {
					actiton.Unconfirm();
					await actiton.Save(session, false);
				}
				await session.Commit();
			}

			var res = Manager.Question("Вы хотите уменьшить количество маркированного товара. Вам необходимо отсканировать КИЗ оставшегося товара. Перейти к сканированию?", MessageBoxButton.YesNo);
			if (res == MessageBoxResult.No) {
				return newLine;
			}

			await Dialog(new Waybills.Marking(Doc.Value, prevLine.Stock), false, true);
			return prevLine;
		}

		/// <summary>
		/// Queues the line for deferred validation by the CurrentLine subscription in the
		/// constructor.
		/// </summary>
		public void UpdateFactQuantity(Inventory2Line line)
		{
			_lastEditedLine = line;
		}

		/// <summary>
		/// Set while validation is running, so that focus changes made during validation do not
		/// trigger it again.
		/// </summary>
		private bool _updateLine;
		private Inventory2Line _lastEditedLine;

		public async Task Marking()
		{
			// Saves before opening the marking dialog only when edits are allowed. Otherwise the
			// dialog opens read-only.
			if (CanEdit.Value) {
				await Save();
			}

			await Dialog(new Waybills.Marking(Doc.Value, true, !CanEdit.Value), false, true);
		}

		/// <summary>
		/// Used by Fill. It returns stock rows at the document's address in the Available,
		/// Quarantine or OnHold status that have a positive quantity or a reserve, sorted by
		/// product.
		/// </summary>
		private List<Stock> LoadStocks(IStatelessSession s)
		{
			return s.Query<Stock>().Fetch(x => x.Address)
				   .Where(x => x.Address.Id == Doc.Value.Address.Id
					   && (x.Status == StockStatus.Available || x.Status == StockStatus.Quarantine || x.Status == StockStatus.OnHold))
				   .Where(x => (x.Quantity > 0 || x.ReservedQuantity > 0))
				   .OrderBy(x => x.Product)
				   .ToList();
		}
	}
}
