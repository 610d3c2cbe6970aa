using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
			Check.Value = NewCheck();
		}

		public GQLClient gqlClient => GQLClient;
		public NotifyValue<Check> Check { get; set; }
		public NotifyValue<List<CheckLine>> LinesValue { get; set; }
		public IList<CheckLine> Lines => Check.Value?.Lines ?? new List<CheckLine>();
		public NotifyValue<CheckLine> CurrentLine { get; set; }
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
			return Task.CompletedTask;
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
			TryUpdateQuantity(CurrentLine.Value, CurrentLine.Value.Quantity);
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
			var line = new CheckLine(stock, quantity, Check.Value.HasReservation) { Doc = Check.Value };
			if (barcodeProduct != null)
				line.Barcode = barcodeProduct.Barcode;
			Check.Value.Lines.Add(line);
			if (sgtin != null) {
				await using var session = await OpenSessionAsync();
				await line.AddSgtin(session, sgtin, rawSgtin);
				await session.Commit();
			}
			else if (confirm && !line.IsMarking) {
				line.TryConfirm();
			}
			NeedOpenMarking = NeedOpenMarking || line.IsMarking;
			Check.Value.UpdateStat(true);
			CurrentLine.Value = line;
			ProductName.Value = line.Product;
			UpdateStatus();
			return line;
		}

		private async Task AddBarcodeProduct(BarcodeProducts barcodeProduct, uint quantity, decimal retailCost)
		{
			EnsureAddProduct(false);
			var line = new CheckLine(barcodeProduct, quantity, retailCost) { Doc = Check.Value };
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
			await Session(s => {
				check.Create(s, App, Login);
				foreach (var line in check.Lines) {
					s.SaveOrUpdate(line);
					var (action, stockLog) = line.UpdateStock();
					s.SaveNotNull(action);
					s.SaveNotNull(stockLog);
					if (line.Stock != null)
						s.Update(typeof(Stock).FullName, line.Stock); // a lot found by a search is an OrderedStock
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
			new ProductInfo2(Manager, Observable.Return((Guid?)CurrentLine.Value?.ProductGuidId)).ShowDescription();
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
				new HelpItem("F6", "Проверить коды маркировки"),
				new HelpItem("F7", "Закрыть чек"),
				new HelpItem("Ctrl+D", "Описание товара"),
				new HelpItem("Ctrl+F", "Поиск по цене"),
				new HelpItem("Ctrl+G", "Свободная продажа"),
				new HelpItem("Ctrl+H", "Продажа подарочной карты"),
				new HelpItem("Ctrl+Q", "Запрос товара"),
				new HelpItem("Ctrl+S", "Выбор партии товара"),
				new HelpItem("Ctrl+U", "Распаковка")));
		}

		public async Task FindByRetailCost()
		{
			var dialog = new Dialogs.FindByRetailCostDialog(Lines);
			await ExecuteAsync(new DialogResult(dialog));
			if (!dialog.WasCancelled && dialog.CurrentItem.Value != null)
				await AddStock(dialog.CurrentItem.Value, dialog.CurrentItem.Value.Ordered ?? 1, true, null, null);
		}

		public async Task FreeSale()
		{
			AssertIsReadOnly();
			var product = await Query(s => s.Query<Product>().FirstOrDefault(x => x.GuidId == CurrentLine.Value.ProductGuidId));
			if (product == null)
				return;
			var input = new InputQuantityRetailCost(product);
			await ExecuteAsync(new DialogResult(input));
			if (input.WasCancelled)
				return;
			var line = new CheckLine(product, input.Quantity.Value.Value, input.RetailCost.Value.Value,
				input.Multiplicity.Value ?? 1) { Doc = Check.Value };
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
		/// Sells part of a pack: the current line's lot is unpacked and the parts go into the check.
		/// </summary>
		public async Task Unpack()
		{
			AssertIsReadOnly();
			var stock = CurrentLine.Value?.Stock;
			if (stock == null)
				return;
			var unpack = new Unpack(stock, true);
			await ExecuteAsync(new DialogResult(unpack));
			if (unpack.WasCancelled || unpack.DstStock.Value == null)
				return;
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
			if (chooser.WasCancelled)
				return;
			foreach (var stock in chooser.Ordered.Where(x => Lines.All(l => l.Stock?.Id != x.Id)))
				await AddStock(stock, stock.Ordered.Value, true, null, null);
		}

		public async Task SaleGiftCard()
		{
			AssertIsReadOnly();
			var input = new GiftCardNumber();
			await ExecuteAsync(new DialogResult(input));
			if (input.WasCancelled)
				return;
			if (Lines.Any(x => x.GiftCard?.Id == input.Card.Id))
				throw new EndUserException($"Подарочная карта {input.Card.Barcode} уже есть в чеке");
			EnsureAddProduct(false);
			Check.Value.Lines.Add(new CheckLine(input.Card) { Doc = Check.Value });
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
