using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using Caliburn.Micro;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Inventory.Cashbox;
using DrateMex.Net.Client.ViewModels.Parts;
using DrateMex.Net.Player;
using DrateMex.Net.Client.ViewModels.Dialogs;
using Common.NHibernate;
using Common.Tools;
using log4net;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// The cashier's check: its lines, the payment and closing through the devices of the settings, the check video.
	/// </summary>
	public partial class Frontend
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(Frontend));
		private VideoRecorder recorder;
		// The products of the day (LoadTodayDiscounts), priced as they are added.
		private List<DiscountProductOfTheDay> todayDiscounts;
		private DateTime? recordStart;

		// Reservation orders needing the pharmacy's action, shown on the button of every cash desk.
		public static NotifyValue<int> NewReservationDocsCount { get; } = new NotifyValue<int>();
		// The check being built holds marked goods whose codes failed the marking check.
		public static bool IsCheckWithViolation { get; set; }

		public Frontend()
		{
			DisplayName = "Регистрация продаж";
			Warning = new InlineEditWarning(Manager);
			ReservationInfo = new InlineEditWarning(Manager);
			AsnaInfo.Value = new InlineEditWarning(Manager);
			NewReservationDocsCount.Subscribe(x => NewDocsCount.Value = x > 0 ? $"({x})" : "");
			// The grid shows the lines of the check in hand, which is replaced on load, close and clear.
			Check.Subscribe(_ => NotifyOfPropertyChange(nameof(Lines)));
			// A line deleted in the grid takes its sums with it.
			Check.Select(x => x?.Lines is INotifyCollectionChanged lines
					? Observable.FromEventPattern<NotifyCollectionChangedEventArgs>(lines, nameof(lines.CollectionChanged))
					: Observable.Empty<EventPattern<NotifyCollectionChangedEventArgs>>())
				.Switch()
				.Where(x => x.EventArgs.Action == NotifyCollectionChangedAction.Remove)
				.Subscribe(_ => Committed());
			Check.Value = NewCheck();
			ProductInfo = new ProductInfo2(Manager, CurrentLine.Select(x => x?.ProductGuidId));
		}

		public GQLClient gqlClient => GQLClient;
		public NotifyValue<Check> Check { get; set; }
		public IList<CheckLine> Lines => Check.Value?.Lines ?? new List<CheckLine>();
		public NotifyValue<CheckLine> CurrentLine { get; set; }
		public ProductInfo2 ProductInfo { get; }
		public InlineEditWarning Warning { get; set; }
		public InlineEditWarning ReservationInfo { get; set; }
		public NotifyValue<InlineEditWarning> AsnaInfo { get; set; }
		public NotifyValue<string> Status { get; set; }
		public NotifyValue<string> ProductName { get; set; }
		public NotifyValue<string> BonusCardLabel { get; set; }
		public NotifyValue<string> SearchText { get; set; }
		public NotifyValue<string> NewDocsCount { get; set; }
		public NotifyValue<bool> CloseWithoutConfirm { get; set; }
		public NotifyValue<bool> IsBlocked { get; set; }
		public NotifyValue<bool> CheckWasClosed { get; set; }
		public NotifyValue<bool> HasCheckReturnPermission { get; set; }
		// Marked goods open the marking check once all their codes are scanned.
		public bool NeedOpenMarking { get; set; }

		public override Task Load()
		{
			HasCheckReturnPermission.Value = Login?.HasCheckReturn() == true;
			Check.Value = NewCheck();
			// The server's answers come later and only fill what they serve: a failure is logged.
			async Task LoadOffers() => todayDiscounts = await LoadTodayDiscounts();
			Util.LogResult(LoadOffers());
			Util.LogResult(LoadReservationsCount());
			return Task.CompletedTask;
		}

		private async Task LoadReservationsCount()
		{
			var statistics = await new Cashbox.ReservationOrders().GetResrervationOrdersStatistics(Address, CloseCancellation.Token,
				Login, App, Settings.Value, Config, LocalSettings);
			NewReservationDocsCount.Value = statistics.Orders_Statistics.Count(x => x.IsProcessingRequired);
		}

		private Check NewCheck()
		{
			return new Check {
				Address = Address,
				Date = SystemTime2.Now(),
				CheckType = CheckType.SaleBuyer,
				Taxation = Settings?.Value?.KKMTaxation ?? default(KKMTaxation),
				Rounding = Settings?.Value?.CheckRounding ?? default(Rounding),
				Clerk = Login?.Name,
			};
		}

		public void BarcodeScanned(string barcode, string rawBarcode)
		{
			Util.LogResult(handleBarcode(barcode, rawBarcode));
		}

		public void Updated()
		{
			if (CurrentLine.Value == null)
				return;
			TryUpdateQuantity(CurrentLine.Value, CurrentLine.Value.EditableValue);
		}

		public void Committed()
		{
			Check.Value?.UpdateStat(true);
			UpdateStatus();
		}

		private void AssertIsReadOnly()
		{
			Check.Value?.EnsureEditable();
		}

		/// <summary>
		/// A check being built starts a video once (the login needs the "CheckVideo" permission); closing or
		/// clearing the check stops it and records it against the check.
		/// </summary>
		private void TryStartRecordVideo()
		{
			if (recorder?.IsRecording == true || Config == null || Login?.HasRecordCheckVideoPermission() != true)
				return;
			try {
				recorder = recorder ?? new VideoRecorder();
				recordStart = SystemTime2.Now();
				recorder.StartRecord(Path.Combine(Config.ChecksVideoDir, $"{Guid.NewGuid()}.mp4"));
			}
			catch (Exception e) {
				log.Warn("Не удалось начать запись видео", e);
			}
		}

		private async Task StopRecordVideo(Check check)
		{
			if (recorder?.IsRecording != true)
				return;
			recorder.StopRecord();
			if (check == null || check.Status != CheckStatus.Closed) {
				File.Delete(recorder.FileName);
				return;
			}
			var video = new CheckVideo(check, recordStart ?? recorder.Start.Value, recorder.End.Value, recorder.FileName);
			await Session(s => s.Save(video));
		}

		/// <summary>
		/// Adding to a closed check starts a new one; a return check takes no new goods.
		/// </summary>
		private void EnsureAddProduct(bool scanned)
		{
			if (Check.Value == null || Check.Value.Status == CheckStatus.Closed)
				Check.Value = NewCheck();
			if (Check.Value.CheckType == CheckType.CheckReturn && !scanned)
				throw new EndUserException("В чек возврата нельзя добавить товар");
		}

		/// <summary>
		/// The stock lot of a scanned marking code at the address: null (with a warning) when the code is unknown,
		/// sold, or already in the check.
		/// </summary>
		private async Task<Stock> CheckSgtin(string sgtin)
		{
			if (Lines.Any(x => x.Sgtins.Any(y => y.Sgtin == sgtin))) {
				Warning.Warning($"Код маркировки {sgtin} уже есть в чеке");
				return null;
			}
			var stock = await Query(s => Stock.SearchBySgtins(s, sgtin)
				.Where(x => x.Address == Address && x.Status == StockStatus.Available && x.Quantity > 0)
				.FirstOrDefault());
			if (stock == null)
				Warning.Warning($"Код маркировки {sgtin} не найден на остатках");
			return stock;
		}

		/// <summary>
		/// True (with a warning) when adding count more marking codes would pass the register's limit of codes per
		/// check.
		/// </summary>
		private bool CheckMaxCountSgtinInCheck(int count)
		{
			const int maxSgtins = 100;
			if (Lines.Sum(x => x.Sgtins.Count) + count <= maxSgtins)
				return false;
			Warning.Warning($"В чеке не может быть больше {maxSgtins} кодов маркировки, закройте этот чек и начните новый");
			return true;
		}

		private async Task<CheckLine> AddStock(Stock stock, uint quantity, bool confirm, BarcodeProducts barcodeProduct,
			string sgtin, string rawSgtin = null)
		{
			EnsureAddProduct(sgtin != null);
			// A lot listed by a search is an OrderedStock, which the sessions do not map: the line holds the lot itself.
			var line = new CheckLine(stock is OrderedStock ? stock.Clone() : stock, quantity, Check.Value.HasReservation) { Doc = Check.Value };
			if (barcodeProduct != null)
				line.Barcode = barcodeProduct.Barcode;
			var offer = todayDiscounts?.FirstOrDefault(x => x.Stock.Id == stock.Id);
			if (offer != null) {
				offer.DiscountType.ApplyDiscount(line, offer.DiscountMethod, offer.DiscountValue);
				line.DiscountLineId = offer.Id;
			}
			Check.Value.Lines.Add(line);
			if (sgtin != null) {
				await using var session = await OpenSessionAsync();
				await line.AddSgtin(session, sgtin, rawSgtin);
				await session.Commit();
			}
			NeedOpenMarking = NeedOpenMarking || line.IsMarking;
			Check.Value.UpdateStat(true);
			CurrentLine.Value = line;
			ProductName.Value = line.Product;
			UpdateStatus();
			if (confirm && Settings.Value.ShowRelatedProducts) {
				var related = new RelatedProducts(line.CatalogGuidId, Address);
				try {
					await ExecuteAsync(new DialogResult(related));
				}
				catch (OperationCanceledException) {
					// Closing the offer is the cashier's "no thanks": the line stays as added.
				}
				if (!related.WasCancelled) {
					// An offered lot already in the check: its line takes one more unit, as a scan of it does.
					var existing = Lines.FirstOrDefault(x => !x.IsBonus && x.Stock?.Id == related.CurrentItem.Value.Id);
					if (existing == null)
						(await AddStock(related.CurrentItem.Value, 1, false, null, null)).TryConfirm();
					else if (TryUpdateQuantity(existing, existing.Quantity + 1))
						existing.TryConfirm();
				}
			}
			return line;
		}

		private async Task AddBarcodeProduct(BarcodeProducts barcodeProduct, uint quantity, decimal retailCost)
		{
			EnsureAddProduct(false);
			var line = new CheckLine(barcodeProduct, quantity, retailCost) { Doc = Check.Value, ConfirmedQuantity = quantity };
			Check.Value.Lines.Add(line);
			Check.Value.UpdateStat(true);
			CurrentLine.Value = line;
			UpdateStatus();
			await Task.CompletedTask;
		}

		/// <summary>
		/// Asks for the marking code of a marked product scanned by its plain barcode: (code, raw code, true when
		/// the cashier sells the package without a code). A typed 13-character serial gets the lot's GTIN in front.
		/// </summary>
		private async Task<(string, string, bool)> ScanSgtin(Stock stock)
		{
			var input = new EnterBarcodeManually(null, true);
			await ExecuteAsync(new DialogResult(input));
			if (!input.WasCancelled)
				return (input.IsPartOfSgtin ? stock.Gtin + input.Barcode : input.Barcode, null, false);
			var warning = new MessageboxWarningScanSgtin($"Товар \"{stock.Product}\" маркирован, отсканируйте код маркировки с упаковки");
			await ExecuteAsync(new DialogResult(warning));
			if (warning.NoScan)
				return (null, null, true);
			throw new EndUserException("Код маркировки не отсканирован");
		}

		private async Task CheckMarking(MarkingCheckMode mode)
		{
			IsCheckWithViolation = false;
			foreach (var line in Lines.Where(x => x.IsMarking)) {
				var missing = line.Quantity - line.Sgtins.Count;
				if (missing > 0 && !line.NoSgtinKatMark2) {
					IsCheckWithViolation = true;
					if (mode == MarkingCheckMode.Hard)
						Warning.Warning($"Для \"{line.Product}\" не отсканировано кодов маркировки: {missing:0}");
				}
			}
			await Task.CompletedTask;
		}

		private bool TryUpdateQuantity(CheckLine line, decimal quantity)
		{
			var result = line.TryUpdateQuantity(quantity, out var error);
			// A line with no lot (free sale, gift card) has nothing to scan: its quantity is confirmed as typed.
			if (line.Stock == null)
				line.ConfirmedQuantity = (uint)line.Quantity;
			if (error != null)
				Warning.Warning(error);
			UpdateStatus();
			return result;
		}

		private void DiscountCardToForm(DiscountCard card)
		{
			Status.Value = $"Дисконтная карта {card.Barcode}";
		}

		/// <summary>
		/// After a card or discount changed the prices: tells the cashier how many lines got a discount.
		/// </summary>
		private void CheckLinesDiscountAnalysis()
		{
			var discounted = Lines.Count(x => x.DiscontSum > 0);
			Warning.ShowInfoMessage(discounted == 0
				? "Скидка не применена ни к одной позиции"
				: $"Скидка применена к позициям: {discounted} из {Lines.Count}");
			UpdateStatus();
		}

		private void UpdateStatus()
		{
			var check = Check.Value;
			if (check == null)
				return;
			BonusCardLabel.Value = check.BonusCard == null ? null : $"Бонусная карта {check.BonusCard.Barcode}";
			Status.Value = $"Позиций: {check.Lines.Count}, к оплате: {Checkout.AmountToPay(check):N2}";
			check.OnPropertyChanged(nameof(Models.Inventory.Check.Sum));
		}

		public void Clear()
		{
			if (Check.Value?.Lines.Count > 0 && !Confirm("Очистить чек?"))
				return;
			NewCheckInHand();
		}

		private void NewCheckInHand()
		{
			StopRecordVideo(null).LogResult();
			Check.Value = NewCheck();
			CurrentLine.Value = null;
			ProductName.Value = null;
			IsCheckWithViolation = false;
			NeedOpenMarking = false;
			UpdateStatus();
		}

		public async Task ClearDiscount()
		{
			AssertIsReadOnly();
			Check.Value.BonusCard?.ResetApply(Check.Value);
			Check.Value.DiscountCard = null;
			Check.Value.BonusCard = null;
			Check.Value.DiscountType = null;
			foreach (var line in Lines)
				line.Price = null;
			Check.Value.UpdateStat(false);
			UpdateStatus();
			await Task.CompletedTask;
		}

		/// <summary>
		/// Pays and closes the check: the payment dialog, the bank terminal, the register, then the check with its
		/// stock movements is saved and a new check begins.
		/// </summary>
		public IEnumerable<IResult> Close()
		{
			try {
				var check = Check.Value;
				if (check == null || check.Lines.Count == 0)
					yield break;
				if (check.Lines.Any(x => !x.Confirmed) && !CloseWithoutConfirm.Value) {
					Manager.Warning("Не все позиции подтверждены сканированием");
					yield break;
				}
				check.UpdateStat(true);
				var checkout = new Checkout(check);
				yield return new DialogResult(checkout);
				if (checkout.WasCancelled)
					yield break;
				yield return new TaskResult(CloseCheck(check));
			}
			finally {
				IsBlocked.Value = false;
			}
		}

		public async Task CloseCheck(Check check)
		{
			var kkm = Devices.CreateKKM(Settings.Value, LocalSettings.Value, Config);
			var terminal = Devices.CreateTerminal(Settings.Value, LocalSettings.Value, Config);
			await Task.Run(() => Checkout.Pay(check, App, Login, kkm, terminal, x => Status.Value = x.Text));
			check.Status = CheckStatus.Closed;
			// A pack opened for the sale: its lot of units and the posted unpacking come in before the sale takes them.
			foreach (var line in check.Lines.Where(x => x.StockForUnpacking != null)) {
				await using var session = await OpenSessionAsync();
				await session.Save(typeof(Stock).FullName, line.Stock);
				await line.CreateUnpackDoc(session, App, Login, line.Sgtins.FirstOrDefault()?.Sgtin);
				await session.Commit();
			}
			await Session(s => {
				check.Create(s, App, Login);
				foreach (var line in check.Lines) {
					s.SaveOrUpdate(line);
					var (action, stockLog) = line.UpdateStock();
					s.SaveNotNull(action);
					s.SaveNotNull(stockLog);
					if (line.Stock != null)
						s.Update(typeof(Stock).FullName, line.Stock); // a lot found by a search is an OrderedStock
					if (line.GiftCard != null && check.CheckType != CheckType.CheckReturn) {
						line.GiftCard.CheckSale = check;
						line.GiftCard.IsNew = true;
						s.Update(line.GiftCard);
					}
					if (line.CheckRecipe != null) {
						line.CheckRecipe.CheckGuidId = check.Id;
						line.CheckRecipe.CheckLineGuidId = line.Id;
						line.CheckRecipe.IsNew = true;
						line.CheckRecipe.Save(s);
					}
				}
				if (check.Recipe != null) {
					check.Recipe.CheckId = check.Id;
					check.Recipe.Save(s);
				}
				check.BonusCard?.Save(s, check);
				if (check.DiscountCard != null) {
					check.DiscountCard.UpdateDiscountValue(check.RetailSum, check.DiscountSum);
					s.Update(check.DiscountCard);
				}
			});
			await StopRecordVideo(check);
			CheckWasClosed.Value = true;
			Check.Value = NewCheck();
			UpdateStatus();
		}

		public void ShowDescription()
		{
			ProductInfo.ShowDescription();
		}

		public async Task Help()
		{
			// The keys of the view's KeyProcess.
			await Dialog(new Help("Горячие клавиши",
				new HelpItem("F1", "Справка"),
				new HelpItem("F2", "Скидка"),
				new HelpItem("Ctrl+F2", "Отменить скидку"),
				new HelpItem("F3", "Очистить чек"),
				new HelpItem("F4", "Возврат"),
				new HelpItem("F5", "Отпуск по льготе"),
				new HelpItem("F6", "Проверить коды маркировки"),
				new HelpItem("F7", "Закрыть чек"),
				new HelpItem("F8", "Отложить чек"),
				new HelpItem("F9", "Отложенные чеки"),
				new HelpItem("Ctrl+D", "Описание товара"),
				new HelpItem("Ctrl+E", "Поиск в других аптеках"),
				new HelpItem("Ctrl+F", "Поиск по цене"),
				new HelpItem("Ctrl+G", "Свободная продажа"),
				new HelpItem("Ctrl+H", "Продажа подарочной карты"),
				new HelpItem("Ctrl+Q", "Запрос товара"),
				new HelpItem("Ctrl+R", "Рецепт позиции"),
				new HelpItem("Ctrl+S", "Выбор партии товара"),
				new HelpItem("Ctrl+U", "Распаковка")));
		}

		public async Task FindByRetailCost()
		{
			var dialog = new Dialogs.FindByRetailCostDialog(Lines);
			await ExecuteAsync(new DialogResult(dialog));
			var item = dialog.CurrentItem.Value;
			if (dialog.WasCancelled || item == null)
				return;
			// A lot already in the check comes with that line's quantity in Ordered: the line takes the quantity.
			var line = Lines.FirstOrDefault(x => !x.IsBonus && x.Stock?.Id == item.Id);
			if (line != null)
				TryUpdateQuantity(line, item.Ordered ?? 1);
			else
				(await AddStock(item, item.Ordered ?? 1, true, null, null)).TryConfirm();
		}

		/// <summary>
		/// Ctrl+G: a product of the catalogue that is not in stock, at the price and quantity the cashier types.
		/// </summary>
		public async Task FreeSale()
		{
			AssertIsReadOnly();
			var chooser = new ProductChooser();
			await ExecuteAsync(new DialogResult(chooser, false, true) { WidthFactor = 0.9 });
			var product = chooser.CurrentProduct.Value;
			if (chooser.WasCancelled || product == null)
				return;
			var input = new InputQuantityRetailCost(product);
			await ExecuteAsync(new DialogResult(input));
			if (input.WasCancelled)
				return;
			EnsureAddProduct(false);
			var line = new CheckLine(product, input.Quantity.Value.Value, input.RetailCost.Value.Value,
				input.Multiplicity.Value ?? 1) { Doc = Check.Value, ConfirmedQuantity = input.Quantity.Value.Value };
			Check.Value.Lines.Add(line);
			Check.Value.UpdateStat(true);
			UpdateStatus();
		}

		public async Task CheckAndCorrectSgtinsStock(Check check)
		{
			if (check == null)
				return;
			await CheckMarking(MarkingCheckMode.Hard);
		}

		public async Task ReservationOrders()
		{
			var orders = new Cashbox.ReservationOrders();
			await ExecuteAsync(new DialogResult(orders, fullScreen: true));
			if (!orders.EnterOrder || orders.CurrentItem.Value == null)
				return;
			var order = orders.CurrentItem.Value;
			Check.Value = NewCheck();
			Check.Value.ReservationId = order.GuidId;
			foreach (var reserved in order.Lines.Where(x => x.Hidden == 0 && x.Stock != null))
				await AddStock(reserved.Stock, reserved.Quantity, false, null, null);
			ReservationInfo.ShowInfoMessage($"Заказ №{order.Number} {order.CustomerPhone}");
		}

		public void AttachDoctor()
		{
			AssertIsReadOnly();
			var doctors = new ChooseDoctor();
			Manager.ShowFixedDialog(doctors);
			if (!doctors.WasCancelled)
				Check.Value.Doctor = doctors.CurrentItem.Value;
		}

		public void ClearAttach()
		{
			AssertIsReadOnly();
			Check.Value.Doctor = null;
		}

		public Task SalesReceipt()
		{
			var check = Check.Value;
			var waybillSettings = Settings.Value.Waybills.FirstOrDefault(x => x.BelongsToAddress?.Id == Address?.Id)
				?? Settings.Value.Waybills.FirstOrDefault();
			return PreviewAsync(new Models.Print.SalesReceiptDocument(check.Lines.ToArray(), check, waybillSettings));
		}

		/// <summary>
		/// Sells part of a pack: the current line's lot is unpacked and the parts go into the check in place of one pack.
		/// </summary>
		public async Task Unpack()
		{
			AssertIsReadOnly();
			var pack = CurrentLine.Value;
			var stock = pack?.Stock;
			if (stock == null)
				return;
			var unpack = new Unpack(stock, true);
			await ExecuteAsync(new DialogResult(unpack));
			if (unpack.WasCancelled || unpack.DstStock.Value == null)
				return;
			if (pack.Quantity > 1)
				TryUpdateQuantity(pack, pack.Quantity - 1);
			else
				Check.Value.Lines.Remove(pack);
			var line = new CheckLine(unpack.DstStock.Value, stock, unpack.Quantity.Value.Value) { Doc = Check.Value };
			Check.Value.Lines.Add(line);
			Check.Value.UpdateStat(true);
			CurrentLine.Value = line;
			UpdateStatus();
		}

		/// <summary>
		/// The other lots of the current line's product, to pick one expiring sooner.
		/// </summary>
		public async Task ExpStocks()
		{
			var line = CurrentLine.Value;
			if (line?.Stock == null)
				return;
			var chooser = new StockChooser(line.Stock.CatalogGuidId, Lines, Address);
			await ExecuteAsync(new DialogResult(chooser));
			if (!chooser.WasCancelled)
				await AddOrdered(chooser);
		}

		/// <summary>
		/// Enter in the search box: the catalogue forms in stock with the typed name, then the lots of the chosen one.
		/// </summary>
		public async Task Search()
		{
			var catalog = new CatalogChooser(SearchText.Value);
			SearchText.Value = null;
			var search = new CatalogStockChooser(catalog, () => new StockChooser(catalog.CurrentItem.Value.GuidId, Lines, Address));
			await ExecuteAsync(new DialogResult(search, fullScreen: true));
			if (search.StockChooser?.WasCancelled == false)
				await AddOrdered(search.StockChooser);
		}

		private async Task AddOrdered(StockChooser chooser)
		{
			foreach (var stock in chooser.Ordered.Where(x => Lines.All(l => l.Stock?.Id != x.Id)))
				(await AddStock(stock, stock.Ordered.Value, true, null, null)).TryConfirm();
		}

		public async Task SaleGiftCard()
		{
			AssertIsReadOnly();
			var input = new GiftCardNumber();
			await ExecuteAsync(new DialogResult(input));
			if (input.WasCancelled)
				return;
			// The same number in groups of other nominals: the cashier picks the card.
			var card = input.Cards[0];
			if (input.Cards.Count > 1) {
				var select = new GiftCardType(input.Cards);
				await ExecuteAsync(new DialogResult(select));
				if (select.WasCancelled)
					return;
				card = select.CurrentCard.Value;
			}
			if (Lines.Any(x => x.GiftCard?.Id == card.Id))
				throw new EndUserException($"Подарочная карта {card.Barcode} уже есть в чеке");
			EnsureAddProduct(false);
			Check.Value.Lines.Add(new CheckLine(card) { Doc = Check.Value, ConfirmedQuantity = 1 });
			Check.Value.UpdateStat(true);
			UpdateStatus();
		}

		/// <summary>
		/// A discount of the address chosen by the cashier, its percentage (offered from the type) applied to every line,
		/// and the rounding of the check sum.
		/// </summary>
		public async Task Discount()
		{
			AssertIsReadOnly();
			var select = new SelectDiscountType();
			await ExecuteAsync(new DialogResult(select));
			if (select.WasCancelled || select.CurrentItem.Value == null)
				return;
			var type = select.CurrentItem.Value;
			var discount = new Discount(type.DiscountValue, Check.Value.Rounding);
			await ExecuteAsync(new DialogResult(discount));
			if (discount.WasCancelled)
				return;
			Check.Value.DiscountType = type;
			Check.Value.Rounding = discount.Rounding.Value;
			foreach (var line in Lines.Where(x => !x.IsBonus))
				type.ApplyDiscount(line, DiscountMethod.Discount_Percent, discount.Value.Value.Value);
			Check.Value.UpdateStat(false);
			CheckLinesDiscountAnalysis();
		}

		/// <summary>
		/// A return check against a closed sale: its lines, to be confirmed by scanning.
		/// </summary>
		public IEnumerable<IResult> ReturnCheck()
		{
			var select = new SelectReturnCheck();
			yield return new DialogResult(select);
			if (select.WasCancelled || select.CurrentItem.Value == null)
				yield break;
			var sale = select.CurrentItem.Value;
			// The list holds the checks without their lines.
			var lines = new List<CheckLine>();
			yield return new TaskResult(Query(s => lines.AddRange(s.Query<CheckLine>().Where(x => x.Doc.Id == sale.Id)
				.Fetch(x => x.Doc).Fetch(x => x.Stock).Fetch(x => x.GiftCard).ToList())));
			var check = NewCheck();
			check.CheckType = CheckType.CheckReturn;
			check.OwnerCheck = sale;
			foreach (var line in lines) {
				var copy = line.Clone();
				copy.Doc = check;
				copy.ConfirmedQuantity = 0;
				copy.AvialibleReturn = line.Quantity;
				check.Lines.Add(copy);
			}
			check.UpdateStat(false);
			Check.Value = check;
			UpdateStatus();
		}

		/// <summary>
		/// Puts the check aside: saved open under its number, the goods of its lines held in reserve until
		/// DelayedChecks takes it back (the units of an opened pack are saved, the pack holds nothing yet).
		/// </summary>
		public async Task DelayCheck()
		{
			AssertIsReadOnly();
			var check = Check.Value;
			if (check.Lines.Count == 0)
				return;
			await Session(s => {
				foreach (var line in check.Lines.Where(x => x.StockForUnpacking != null))
					s.Save(typeof(Stock).FullName, line.Stock);
				check.Create(s, App, Login);
				foreach (var line in check.Lines.Where(x => x.Stock != null && x.StockForUnpacking == null)) {
					var (log, reserve) = line.Stock.Reserve(check, line.Quantity);
					s.SaveNotNull(log);
					s.SaveNotNull(reserve);
					s.Update(typeof(Stock).FullName, line.Stock);
				}
			});
			NewCheckInHand();
		}

		/// <summary>
		/// A check put aside comes back: its lines and codes in a new check, the delayed one deleted with its reserve.
		/// </summary>
		public async Task DelayedChecks()
		{
			AssertIsReadOnly();
			var select = new DelayedChecks();
			await ExecuteAsync(new DialogResult(select, fullScreen: true));
			if (select.WasCancelled)
				return;
			var check = NewCheck();
			await Session(s => {
				var lines = s.Query<CheckLine>().Where(x => x.Doc.Id == select.CurrentItem.Value.Id)
					.Fetch(x => x.Doc).Fetch(x => x.Stock).Fetch(x => x.StockForUnpacking).Fetch(x => x.GiftCard).ToList();
				foreach (var line in lines) {
					var copy = line.Clone();
					copy.Doc = check;
					copy.ConfirmedQuantity = (uint)line.Quantity;
					foreach (var code in line.Sgtins)
						copy.Sgtins.Add(new CheckLineSgtin(code.Sgtin, code.RawSgtin, copy));
					check.Lines.Add(copy);
				}
				lines.FirstOrDefault()?.Doc.DeleteDelayed(Config, s);
			});
			check.UpdateStat(true);
			Check.Value = check;
			UpdateStatus();
		}

		/// <summary>
		/// A concessional release: a discount of its kind on the lines, then the prescription, saved with the check.
		/// </summary>
		public async Task ReleaseOfConcessional()
		{
			AssertIsReadOnly();
			var select = new DiscountOfReleaseOfConcessional();
			await ExecuteAsync(new DialogResult(select));
			var type = select.SelectedItem.Value;
			if (select.WasCancelled || type == null)
				return;
			Check.Value.DiscountType = type;
			foreach (var line in Lines.Where(x => !x.IsBonus))
				type.ApplyDiscount(line, DiscountMethod.Discount_Percent, type.DiscountValue);
			Check.Value.UpdateStat(false);
			var recipe = new Recipe(Check.Value);
			try {
				await ExecuteAsync(new DialogResult(recipe));
			}
			catch (OperationCanceledException) {
				await ClearDiscount();
				throw;
			}
			Check.Value.Recipe = recipe.RecipeValues;
			CheckLinesDiscountAnalysis();
		}

		/// <summary>
		/// The prescription of the current line (series, number, date), sent to the register with it.
		/// </summary>
		public async Task RecipeData()
		{
			AssertIsReadOnly();
			if (CurrentLine.Value != null)
				await ExecuteAsync(new DialogResult(new Cashbox.RecipeData(Check.Value, CurrentLine.Value)));
		}

		/// <summary>
		/// The typed name in the other pharmacies of the company.
		/// </summary>
		public async Task GlobalSearch()
		{
			await ExecuteAsync(new DialogResult(new Cashbox.GlobalSearch(SearchText.Value), fullScreen: true));
		}

		public async Task ProductInquiry()
		{
			await ExecuteAsync(new DialogResult(new AddProductInquiry()));
		}

		public async Task InternetOrders()
		{
			var orders = new InternetOrders();
			await ExecuteAsync(new DialogResult(orders, fullScreen: true));
			if (orders.WasCancelled || orders.CurrentItem.Value == null)
				return;
			Check.Value = NewCheck();
			foreach (var stock in orders.CurrentItem.Value.Stocks)
				await AddStock(stock, (uint)stock.Quantity, false, null, null);
		}

		public async Task CashierReport()
		{
			await ExecuteAsync(new DialogResult(new CashiersReport((int)Login.Id), fullScreen: true));
		}
	}
}
