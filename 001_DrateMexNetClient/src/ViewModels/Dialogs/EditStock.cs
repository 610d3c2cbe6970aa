/*
 * A dialog view model that shows and edits one inventory stock item and saves it. The item is
 * either read from the database by id or passed in directly. The protected constructor and
 * OnInitialize set up reactive pipelines that derive flags and package quantities from Stock. Load
 * then fills Stock and the catalog, producer, barcode, reserve and promotion data around it. OK
 * checks quantity and retail cost in a fixed order and stops at the first failure; only the saving
 * modes write the stock and per-field change logs. ScanMarking, ResetMarking and EditGtin work on
 * the HonestSign Sgtin codes tied to the stock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Log;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Inventory;
using DrateMex.Net.Client.ViewModels.Waybills;
using Common.NHibernate;
using Common.Tools;
using NHibernate;
using NHibernate.Linq;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
    public class EditStock : SlimScreen, ICancelable
    {
        /// <summary>
        /// Set only by the Guid constructor. When it is not empty, Load reads the stock from the
        /// database, and LoadReserveInfo filters reserves by it.
        /// </summary>
        private Guid id;
        /// <summary>
        /// Holds the passed stock when the dialog edits a clone. Unpack starts from it and then
        /// replaces it with the unpacked result; no other code assigns it.
        /// </summary>
        public Stock Source;
        /// <summary>
        /// OK rejects a quantity below this value when it is positive; zero turns the check off.
        /// </summary>
        public decimal MinQuantity;
        public bool ServerRetailCost;

        /// <summary>
        /// The setter raises PropertyChanged only on an actual change, so writing the same value
        /// again sends no notification.
        /// </summary>
        private bool _isEnabledReassessmentLineQty = true;
        public bool IsEnabledReassessmentLineQty
        {
            get => _isEnabledReassessmentLineQty;
            set
            {
                if (_isEnabledReassessmentLineQty != value)
                {
                    _isEnabledReassessmentLineQty = value;
                    OnPropertyChanged("IsEnabledReassessmentLineQty");
                }
            }
        }

        /// <summary>
        /// -1 means the cap is not captured yet. UpdateStock stores the first loaded stock's
        /// Quantity here. OK skips its quantity-cap checks while the value is zero or less.
        /// </summary>
        public decimal MaxQuantity = -1;

        /// <summary>
        /// WasCancelled starts true, so closing the dialog any way other than a successful OK
        /// counts as a cancel. Both storage searches are tied to the close cancellation token.
        /// </summary>
        protected EditStock(bool showReserveInfo = false)
        {
            DisplayName = "Информация о товаре";
            WasCancelled = true;
            Shelf = new StorageSearch(null, StorageShelfEnum.StorageShelf, CloseCancellation.Token, Env);
            ShopWindow = new StorageSearch(null, StorageShelfEnum.ShopWindow, CloseCancellation.Token, Env);
            ShowReserveInfo = showReserveInfo;
            // Scanning is offered only when reserve info is shown and the current stock is marked.
            var marking = Stock.ObservableForProperty(x => x.Value.IsMarking).Select(x => x.Value);
            marking.Select(x => ShowReserveInfo && x).Subscribe(ScanMarkingVisible);
            // CombineLatest emits only after all three sources have produced a value. Reset is
            // offered only for a marked stock that is on hold with nothing scanned yet.
            marking.CombineLatest(Stock.ObservableForProperty(x => x.Value.Status).Select(x => x.Value),
                    Stock.ObservableForProperty(x => x.Value.ScanQuantity).Select(x => x.Value),
                    (isMarking, status, scanQuantity) => ShowReserveInfo && isMarking &&
                                                         status == StockStatus.OnHold && scanQuantity == 0)
                .Subscribe(ResetMarkingVisible);
            // Opening the document and opening its logs are both enabled by the same CanOpen test
            // on the selected reserve.
            CurrentReserveDoc.Subscribe(doc => { CanOpenDoc.Value = CanOpen(doc); CanOpenLogs.Value = CanOpenDoc.Value; });
        }

        /// <summary>
        /// With editCopy the dialog edits stock.Clone() and keeps the original in Source, which
        /// Unpack needs. Otherwise the passed object is edited in place. CountSgtinIsNotAvailable
        /// and Id are copied explicitly from the passed stock onto the edited instance.
        /// </summary>
        public EditStock(Stock stock, Mode mode, bool serverRetailCost = false, bool editCopy = false, bool checkPackaging = false,
            bool isWithViolation = false) : this()
        {
            if (editCopy)
            {
                Source = stock;
                Stock.Value = stock.Clone();
            }
            else
            {
                Stock.Value = stock;
            }
            EditMode = mode;
            ServerRetailCost = serverRetailCost;
            CheckPackaging = checkPackaging;
            Stock.Value.CountSgtinIsNotAvailable = stock.CountSgtinIsNotAvailable;
            Stock.Value.Id = stock.Id;
            IsWithViolation = isWithViolation;
        }

        /// <summary>
        /// Only records the id and mode; the stock itself is read later in Load.
        /// </summary>
        public EditStock(Guid id, Mode mode = Mode.EditStock, bool showReserveInfo = false) : this(showReserveInfo)
        {
            this.id = id;
            EditMode = mode;
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            // For unpacked stock, the package is the catalog's package whose Quantity equals the
            // stock's Multiplicity. The offered quantities are the multiples of its Divider that
            // fit into that Quantity.
            if (CheckPackaging) {
                //нужно сначала инициализировать связи, потом установить значения
                Stock.Where(x => x != null && x.Unpacked)
                    .SelectMany(x => RxQuery(s => s.Query<Package>()
                        .FirstOrDefault(w => w.Catalog.GuidId == x.CatalogGuidId && w.Quantity == x.Multiplicity)))
                    .Subscribe(CurrentPackage);
                CurrentPackage.Where(x => x != null)
                    .Select(x => {
                        // A Divider of 0 is replaced by 1 on the package object itself. This
                        // avoids a division by zero here and in OK's multiple check, and offers
                        // every unit count.
                        if (x.Divider == 0)
                            x.Divider = 1;

                        // The division is integer division. For example, Quantity 10 and Divider 3
                        // give count 3, so the list is 3, 6, 9; Divider 2 gives 2, 4, 6, 8, 10.
                        var count = x.Quantity / x.Divider;
                        var qty = new List<uint>();
                        for(var i = 0u; i < count; i++) {
                            qty.Add((i + 1) * x.Divider);
                        }
                        return qty;
                    })
                    .Subscribe(Quantities);

                // Choosing a quantity from the list writes it straight into the edited stock.
                CurrentQuantity.Where(x => x != null && Stock.Value != null)
                    .Subscribe(x => Stock.Value.Quantity = x.Value);
            }

            //В этом месте выполняется инициализация стока, позже все связи будут сброшены на исходное значение
            //поэтому ее нужно выполнить до внесения данных из бд
            Stock.Where(x => x != null).Select(x =>  EditMode != Mode.EditQuantity &&
                                                     EditMode != Mode.EditRetailCostAndQuantity &&
                                                     Login.HasWritePermission(PermissionItem.StockShelfWrite) &&
                                                     x.Status != StockStatus.Quarantine)
                .Subscribe(CanWriteShelf);
        }

        public NotifyValue<bool> ScanMarkingVisible { get; set; }

        public NotifyValue<bool> ResetMarkingVisible { get; set; }

        public NotifyValue<string> Warning { get; set; }

        public bool WasCancelled { get; private set; }
        public NotifyValue<Stock> Stock { get; set; }

        public NotifyValue<CustomBarcode> CustomBarcode { get; set; }

        public NotifyValue<Catalog> Catalog { get; set; }

        public NotifyValue<Producer> Producer { get; set; }

        public Mode EditMode { get; private set; }

        public bool CheckPackaging { get; private set; }
        public NotifyValue<bool> CanWriteShelf { get; set; }
        public StorageSearch Shelf { get; set; }
        public StorageSearch ShopWindow { get; set; }

        public bool UnpackVisible { get; set; }

        public NotifyValue<Package> CurrentPackage { get; set; }

        public NotifyValue<uint?> CurrentQuantity { get; set; }

        public NotifyValue<List<uint>> Quantities { get; set; }

        public NotifyValue<List<ReserveDoc>> ReserveDocs { get; set; }

        public NotifyValue<ReserveDoc> CurrentReserveDoc { get; set; }

        public NotifyValue<List<Models.Inventory.Bonus.StockPromotion>> Promotions { get; set; }

        public bool IsVisiblePromotions { get; set; }

        public bool ShowReserveInfo { get; set; }

        public NotifyValue<bool> CanOpenDoc { get; set; }
        public NotifyValue<bool> CanOpenLogs { get; set; }

        public bool ChangedGtin { get; set; }

        public NotifyValue<string> RetailCost { get; set; }

        public NotifyValue<decimal?> RetailMarkup { get; set; }

        public decimal CountSgtinIsNotAvailable { get; set; }

        public bool IsWithViolation { get; set; }

        /// <summary>
        /// When loaded by id, the scan quantity is computed in its own committed session before
        /// UpdateStock, and the mode is forced to EditStock whatever the constructor got.
        /// </summary>
        public override async Task Load()
        {
            if (id != Guid.Empty)
            {
                var stock = await Query(s =>
                    s.Query<Stock>().Fetch(x => x.Address).First(x => x.Id == id));
                if (ShowReserveInfo) {
                    await using var sessionAsync = await OpenSessionAsync();
                    await stock.DefineScanQuantity(sessionAsync);
                    await sessionAsync.Commit();
                }
                UpdateStock(stock);
                EditMode = Mode.EditStock;
                // Reject warnings are set first. Warning holds a single string, so any later
                // warning in Load replaces them.
                if (Stock.Value.RejectStatus == RejectStatus.Perhaps)
                {
                    Warning.Value = "Внимание! Возможно данный препарат забракован, проверьте его с помощью отчета Проверка забракованных серий.";
                }
                else if (Stock.Value.RejectStatus == RejectStatus.Defective)
                {
                    Warning.Value = "Внимание! Препарат забракован.";
                }
            }
            else
            {
                // Without an id, the constructor's stock is passed through UpdateStock so
                // MaxQuantity, the shelf terms and the retail fields get their first values.
                UpdateStock(Stock.Value);
            }
            // In the quantity edit modes, a nonzero ReservedQuantity means the item is already in
            // the document. The warning says the entry replaces the old one and shows the earlier
            // amount.
            if (Stock.Value.ReservedQuantity != 0)
            {
                if (EditMode == Mode.EditQuantity || EditMode == Mode.EditRetailCostAndQuantity)
                {
                    Warning.Value = $"Товар уже существует в документе! Вместо добавления, осуществляется редактирование!\nРанее введено: {Stock.Value.ReservedQuantity}";
                }
            }

            // Each lookup uses FirstOrDefault, so a missing barcode, catalog or producer leaves
            // the value null.
            CustomBarcode.Value = await Query(s =>
                s.Query<CustomBarcode>().FirstOrDefault(x => x.CatalogGuidId == Stock.Value.CatalogGuidId));
            Catalog.Value = await Query(s =>
                s.Query<Catalog>()
                    .Fetch(x => x.Category)
                    .Fetch(x => x.Name)
                    .ThenFetch(x => x.Mnn)
                    .FirstOrDefault(x => x.GuidId == Stock.Value.CatalogGuidId));
            Producer.Value = await Query(s =>
                s.Query<Producer>()
                    .FirstOrDefault(x => x.Id == Stock.Value.ProducerId));

            if (CheckPackaging) {
                // The decimal-to-uint cast drops any fractional part. Through the CurrentQuantity
                // subscription, the value is written back into Stock.Quantity.
                CurrentQuantity.Value = (uint)Stock.Value.Quantity;
            }

            // Reserve documents are queried only when they will be shown and something is
            // reserved. Otherwise an empty list keeps bindings non-null.
            if (ShowReserveInfo && Stock.Value.ReservedQuantity > 0) {
                ReserveDocs.Value = (await LoadReserveInfo()).ToList();
            } else {
                ReserveDocs.Value = new List<ReserveDoc>();
            }

            // Cleared on every load, so OK writes its scan-progress waybill log unless EditGtin
            // runs afterwards.
            ChangedGtin = false;

            // Counts this stock's codes still flagged IsNotAvailable. For example, MaxQuantity 10
            // with 3 such codes makes the warning report 7 available.
            CountSgtinIsNotAvailable = await Query(CountNotAvailableSgtin);
            // Проверка на наличие КИЗ по заказу и строгий отбор
            if (IsWithViolation && CountSgtinIsNotAvailable > 0) {
                Warning.Value =
                    $"Доступное количество {MaxQuantity - CountSgtinIsNotAvailable},  по {CountSgtinIsNotAvailable} не получено подтверждение ФГИС МДЛП";
            }


            // Keeps only promotions active now: begin at or before now, and end strictly after
            // now.
            Promotions.Value = await Query(s => s.Query<Models.Inventory.Bonus.StockPromotion>()
                .Where(x => x.StockId == Stock.Value.Id && x.PromotionBegin <= DateTime.Now && x.PromotionEnd > DateTime.Now)
                .Cast<Models.Inventory.Bonus.StockPromotion>()
                .ToList());
        }

        /// <summary>
        /// True only for a non-null document whose type is set and is not EditStock.
        /// </summary>
        private static bool CanOpen(ReserveDoc doc)
        {
            return doc?.TypeDoc != null && doc.TypeDoc != InventoryDocType.EditStock;
        }

        /// <summary>
        /// Visible reserves of the stock are grouped per document, and their quantities are summed.
        /// Display name, type and number come from the first row; date, user and multiplier are
        /// maxima. Documents whose net sum is zero or less are dropped; for example, rows of 5 and
        /// -5 give 0 and that document is not listed.
        /// </summary>
        public async Task<IEnumerable<ReserveDoc>> LoadReserveInfo()
        {
            return await Query(s => s.Query<StockReserve>().Where(x => x.StockId == id && !x.Hidden)
                .GroupBy(x => x.DocId)
                .Select(x => new ReserveDoc {
                    DocId = x.Key,
                    DisplayDoc = x.Select(i => i.DisplayDoc).First(),
                    TypeDoc = x.Select(i => i.GetDocType()).First(),
                    NumberDoc = x.Select(i => i.NumberDoc).First(),
                    DateDoc = x.Max(i => i.DateDoc),
                    UserId = x.Max(i => i.UserId),
                    Multiplicity = x.Max(i => i.Multiplier),
                    ReserveQuantity = x.Sum(i => i.Quantity),
                })
                .Where(x => x.ReserveQuantity > 0)
                .OrderBy(x => x.DisplayDoc).ThenBy(x => x.DateDoc));
        }

        /// <summary>
        /// Runs the unpack dialog on Source with a reserve, then edits a clone of the resulting
        /// stock. MaxQuantity is reset to -1 before UpdateStock so the cap becomes the unpacked
        /// stock's quantity. The chosen quantity is applied only after the cap has been captured.
        /// </summary>
        public async Task Unpack()
        {
            if (!UnpackVisible)
                return;
            var vm = new Unpack(Source, makeReserve: true);
            await ExecuteAsync(new DialogResult(vm, false, false));
            Source = vm.DstStock.Value;
            var updated = Source.Clone();
            MaxQuantity = -1;
            UpdateStock(updated);
            updated.Quantity = vm.Quantity.Value.Value;
        }

        /// <summary>
        /// Assigning Stock.Value triggers all Stock subscriptions. MaxQuantity is captured only
        /// while still -1. RetailCost is kept as text so OK can parse it and reject bad input.
        /// </summary>
        private void UpdateStock(Stock stock)
        {
            Stock.Value = stock;
            if (MaxQuantity == -1)
                MaxQuantity = stock.Quantity;
            Stock.Value.Configure(Settings);
            Shelf.Term.Value = stock.StorageShelf;
            ShopWindow.Term.Value = stock.ShopWindow;
            RetailCost.Value = Stock.Value.RetailCost.ToString();
            RetailMarkup.Value = Stock.Value.RetailMarkup;
        }

        /// <summary>
        /// A stock with no waybill id cannot be scanned. The waybill must exist in the local
        /// database before the marking dialog opens.
        /// </summary>
        public async Task ScanMarking()
        {
            if (!ScanMarkingVisible)
                return;
            var stock = Stock.Value;
            if (stock.WaybillId == default) {
                Manager.Warning("По остатку невозможно определить накладную!");
                return;
            }

            var waybill = await Query(s => s.Get<Waybill>(stock.WaybillId));
            if (stock.WaybillId == default) {
                Manager.Warning("Накладная не найдена!");
                return;
            }
            if (waybill == null) {
                Manager.Warning("Накладная отсутствует в локальной базе данных");
                return;
            }
            var marking = new Marking(waybill, stock);
            await Dialog(marking, false, true);
            if (marking.IsCloseWithoutConfirm) {
                return;
            }
            // From everything scanned, only codes on this stock's waybill line and SSCC package
            // codes are saved.
            await SaveMarking(marking.AllSgtins
                .Where(x => x.DocLineId == stock.WaybillLineId || x.IsSscc)
                .ToList());
        }

        /// <summary>
        /// Gated by the same visibility flag as the button, and by an explicit confirmation because
        /// dropping the marking flag cannot be undone.
        /// </summary>
        public void ResetMarking()
        {
            if (!ResetMarkingVisible) {
                return;
            }
            var confirmation =
                Confirm("Вы снимаете признак маркировки с товара. Данное действие - необратимо. Подтвердите, что данный товар не маркированный?");
            if (!confirmation) {
                return;
            }
            Stock.Value.ResetMarking();
        }

        public async Task OK()
        {
            // The UI lock is held until OK returns, including on every early return.
            using var _ = TryLockUI2();
            // Проверка на количество товара с учетом КИЗ
            if (IsWithViolation && MaxQuantity > 0 && MaxQuantity != 0 &&
                CountSgtinIsNotAvailable > 0 && MaxQuantity - Stock.Value.Quantity - CountSgtinIsNotAvailable < 0) {
                Manager.Warning($"Выберите количество товара не более {MaxQuantity - CountSgtinIsNotAvailable}.\r\nПо {CountSgtinIsNotAvailable} не получено подтверждение ФГИС МДЛП");
                return;
            }
            // Проверка на доступное количество остатка
            if (MaxQuantity > 0 && MaxQuantity != 0 && Stock.Value.Quantity > MaxQuantity) {
                Manager.Warning($"Количество {Stock.Value.Quantity} превышает доступный остаток {MaxQuantity}");
                return;
            }
            // Проверка не соответствие кратности поставщика
            if (MinQuantity > 0 && Stock.Value.Quantity < MinQuantity) {
                Manager.Warning($"Указано недопустимое количество {Stock.Value.Quantity}");
                return;
            }
            // Applies only when a package was found; the pipeline has already raised its Divider
            // to at least 1.
            if ((CurrentPackage.Value != null && Stock.Value.Quantity % CurrentPackage.Value.Divider != 0)) {
                Manager.Warning($"Количество {Stock.Value.Quantity} должно быть кратно {CurrentPackage.Value.Divider}");
                return;
            }
            // Проверка на корректность розничной цены
            if (!decimal.TryParse(RetailCost.Value, out var retailCost) || (RetailCost.HasValue && !RetailCost.Value.Equals("0") && retailCost == 0)) {
                Manager.Warning($"Введено некорректное значение розничной цены");
                return;
            }
            Stock.Value.RetailCost = retailCost;
            // Проверка на корректность розничной цены(два символа после запятой)
            if (EditMode == Mode.EditRetailCostAndQuantity &&
                Stock.Value.RetailCost.HasValue && Stock.Value.RetailCost - Math.Round(Stock.Value.RetailCost.Value, 2) > 0) {
                Manager.Warning($"Розничная цена не должна иметь более двух символов после запятой");
                return;
            }
            var stock = Stock.Value;
            if (!IsValid(stock))
                return;

            // Shelf terms are copied in every mode but reach the database only in the saving modes
            // below.
            stock.StorageShelf = Shelf.Term.Value;
            stock.ShopWindow = ShopWindow.Term.Value;
            // Only these three modes persist the stock. The quantity modes just close with
            // WasCancelled cleared, leaving the edited stock to the caller. Period is Exp as
            // day.month.year text, or null without Exp.
            if (EditMode == Mode.EditStock || EditMode == Mode.EditAll || EditMode == Mode.EditAllWithoutRetailCost) {
                stock.Period = stock.Exp?.ToString("dd.MM.yyyy");

                Stock originstock = null;

                await using (var sessionAsync = await OpenSessionAsync()) {
                    // The stored version is read before Save so the change logs compare against
                    // the old values. New stock with an empty Id has nothing to compare.
                    if (stock.Id != Guid.Empty) {
                        originstock = await sessionAsync.Query<Stock>()
                            .Fetch(x => x.Address)
                            .First(x => x.Id == stock.Id);
                    }

                    await sessionAsync.Save(stock);

                    // Shelf and shop-window storages are created only when the user may write
                    // shelves.
                    if (CanWriteShelf.Value) {
                        await StorageShelf.TryCreateStorage(sessionAsync, Stock, StorageShelfEnum.StorageShelf);
                        await StorageShelf.TryCreateStorage(sessionAsync, Stock, StorageShelfEnum.ShopWindow);
                    }

                    if (!stock.IsNew && stock.Id != Guid.Empty && originstock != null) {
                        // When marking is switched off on an existing stock, all its Sgtin rows
                        // are deleted.
                        if (originstock.IsMarking && !stock.IsMarking) {
                            var sgtins = await sessionAsync.Query<Models.HonestSign.Sgtin>()
                                .Where(x => x.StockId == stock.Id).ToList();
                            await sessionAsync.DeleteEach(sgtins);
                        }

                        // Each call writes a StockLog only for a field whose value differs from
                        // the stored one.
                        await Log(sessionAsync, stock, originstock, x => x.StorageShelf, nameof(stock.StorageShelf));
                        await Log(sessionAsync, stock, originstock, x => x.Barcode, nameof(stock.Barcode));
                        await Log(sessionAsync, stock, originstock, x => x.BillOfEntryNumber,
                            nameof(stock.BillOfEntryNumber));
                        await Log(sessionAsync, stock, originstock, x => x.SerialNumber, nameof(stock.SerialNumber));
                        await Log(sessionAsync, stock, originstock, x => x.Exp, nameof(stock.Exp));
                        await Log(sessionAsync, stock, originstock, x => x.Period, nameof(stock.Period));
                        await Log(sessionAsync, stock, originstock, x => x.ProducerCost, nameof(stock.ProducerCost));
                        await Log(sessionAsync, stock, originstock, x => x.Certificates, nameof(stock.Certificates));
                        await Log(sessionAsync, stock, originstock, x => x.ShopWindow, nameof(stock.ShopWindow));
                        await Log(sessionAsync, stock, originstock, x => x.Country, nameof(stock.Country));
                        await Log(sessionAsync, stock, originstock, x => x.Unit, nameof(stock.Unit));
                        await Log(sessionAsync, stock, originstock, x => x.ControlBatch, nameof(stock.ControlBatch));
                        await Log(sessionAsync, stock, originstock, x => x.Gtin, nameof(stock.Gtin));
                        await Log(sessionAsync, stock, originstock, x => x.Status, nameof(stock.Status));

                        // The waybill comes from the stored stock's WaybillId and may be null.
                        var waybill = await sessionAsync.Query<Waybill>().FirstOrDefault(x => x.Id == originstock.WaybillId);
                        // The else binds to the inner if, and all of it is skipped when EditGtin
                        // changed the GTIN. A change from OnHold to Available logs a GTIN reset
                        // with the old GTIN. Otherwise the scan progress is logged on the waybill:
                        // Scan when fewer units are scanned than supplied (3 of 5), Sum when all
                        // are.
                        if (!ChangedGtin)
                            if (originstock.Status == StockStatus.OnHold && stock.Status == StockStatus.Available) {
                                await sessionAsync.Save(new ClientDocumentLog(waybill,
                                    DocumentLogAction.ResetGtin, Login, stock.Product, null, "Сброшен GTIN '" + originstock.Gtin + "'"));
                            }
                            else if (waybill != null) {
                                if (stock.SupplyQuantity > stock.ScanQuantity) {
                                    await sessionAsync.Save(new ClientDocumentLog(waybill,
                                        DocumentLogAction.Scan, Login, stock.Product, null,
                                        $"отсканировано {stock.ScanQuantity} из {stock.SupplyQuantity}"));
                                }
                                else {
                                    await sessionAsync.Save(new ClientDocumentLog(waybill,
                                        DocumentLogAction.Sum, Login, stock.Product, null,
                                        $"отсканировано {stock.ScanQuantity} из {stock.SupplyQuantity}"));
                                }
                            }
                    }

                    // A single Commit at the end covers the stock, the storages and all the logs
                    // written in this session.
                    await sessionAsync.Commit();
                }
            }

            // Only reaching this point marks the dialog as confirmed.
            WasCancelled = false;
            TryClose();
        }

        /// <summary>
        /// Works only for stock already saved whose stored version is marked and on hold. All
        /// actions are saved first. Confirmed new ones are queued to wait for confirmation, and
        /// only SGTIN codes, not SSCC, continue into the Sgtin table.
        /// </summary>
        private async Task SaveMarking(List<SgtinAction> sgtinActions)
        {
            if (Stock.Value.Id == Guid.Empty) {
                return;
            }
            await using var sessionAsync = await OpenSessionAsync();
            var originstock = await sessionAsync.Query<Stock>()
                .Fetch(x => x.Address)
                .First(x => x.Id == Stock.Value.Id);

            if (originstock.IsMarking && originstock.Status == StockStatus.OnHold) {
                if (sgtinActions != null && sgtinActions.Any()) {
                    //Log-и пока не сохраняем
                    foreach (var x in sgtinActions) {
                        await x.Save(sessionAsync);
                    }

                    sgtinActions = sgtinActions.Where(x => x.Confirmed).ToList();
                    //отправка подтверждения КИЗ
                    await SgtinAction.ToWaitConfirmSgtin(sessionAsync,
                        sgtinActions.Where(x => x.Status == SgtinActionStatus.New).ToList());

                    sgtinActions = sgtinActions.Where(x => x.IsSgtin).ToList();
                    var sgtinCodes = sgtinActions.Select(x => x.Sgtin).ToList();

                    var sgtins = await sessionAsync.Query<Models.HonestSign.Sgtin>()
                        .Where(x => !x.Hidden && sgtinCodes.Contains(x.Code))
                        .ToList();

                    var dictSgtin = sgtins.ToDictionary(x => x.Code);
                    foreach (var sa in sgtinActions) {
                        // Codes with no visible Sgtin row get a new row flagged IsNotAvailable.
                        // These are the codes CountNotAvailableSgtin counts and OK subtracts from
                        // the cap.
                        if (!dictSgtin.TryGetValue(sa.Sgtin, out var sgtin)) {
                            sgtin = await sa.CreateSgtin(sessionAsync, originstock);
                            sgtin.IsNotAvailable = true;
                            sgtins.Add(sgtin);

                            await sgtin.Save(sessionAsync);
                        }
                    }

                    // The old strict-marking value is kept so a change caused by CheckMarking can
                    // be logged.
                    var isStrictMarking_originValue = originstock.IsStrictMarking;

                    //На основании массива КИЗ меняем статус
                    originstock.CheckMarking(sgtins);

                    await sessionAsync.Save(originstock);
                    Stock.Value.CheckMarking(sgtins);
                    Stock.Value.DefineScanQuantity(sgtins);

                    if (!originstock.IsNew) {
                        // Leaving OnHold is logged and clears WasCancelled, so the caller sees a
                        // change even if the dialog is then cancelled.
                        if (!Equals(originstock.Status, StockStatus.OnHold)) {
                            await sessionAsync.Save(new StockLog(originstock.Id, nameof(originstock.Status), originstock.Status));
                            WasCancelled = false;
                        }

                        if (!Equals(originstock.IsStrictMarking, isStrictMarking_originValue)) {
                            await sessionAsync.Save(new StockLog(originstock.Id, nameof(originstock.IsStrictMarking), originstock.IsStrictMarking));
                        }
                    }
                }
            }

            await sessionAsync.Commit();
        }

        /// <summary>
        /// Runs in a stateless session and uses the edited stock's Id, so it must run after Stock
        /// has a value.
        /// </summary>
        private int CountNotAvailableSgtin(IStatelessSession s)
        {
            return s.Query<Models.HonestSign.Sgtin>().Count(x => x.StockId == Stock.Value.Id && x.IsNotAvailable == true);
        }

        /// <summary>
        /// Throws an EndUserException when the line is missing or its waybill is not Closed.
        /// Callers get either a line from a posted waybill or an exception.
        /// </summary>
        private static async Task<WaybillLine> LoadWaybillLine(ISessionAsync sessionAsync, Guid waybillLineId)
        {
            var waybillLine = (await sessionAsync.Query<WaybillLine>()
                .Fetch(x => x.Stock)
                .Fetch(x => x.Waybill)
                .FirstOrDefault(x => x.Id == waybillLineId));
            if (waybillLine == null) {
                throw new EndUserException("Не удалось обнаружить строку накладной");
            }
            if (waybillLine.Waybill.Status != WaybillStatus.Closed) {
                throw new EndUserException("Накладная должна быть проведена!");
            }
            return waybillLine;
        }

        /// <summary>
        /// Compares through object.Equals, so boxed values compare by value and two nulls count as
        /// equal. The new value is what gets logged.
        /// </summary>
        private async Task Log(ISessionAsync sessionAsync, Stock stock, Stock originstock, Func<Stock, object> getter, string name)
        {
            var value = getter(stock);
            var originValue = getter(originstock);
            if (!Equals(value, originValue))
                await sessionAsync.Save(new StockLog(stock.Id, name, value));
        }

		/// <summary>
		/// After the document is read, it opens only if it belongs to this program's id or is
		/// already posted. The dialog closes before the shell opens the document. Otherwise the
		/// warning names the owning id, falling back to the reserve's UserId when the document was
		/// not found.
		/// </summary>
		public async Task OpenDoc()
        {
            if (!CanOpenDoc || !ShowReserveInfo)
                return;
            var id = CurrentReserveDoc.Value.DocId;
            var type = CurrentReserveDoc.Value.TypeDoc;
            if (!CanOpen(CurrentReserveDoc.Value))
                return;
            await using var sessionAsync = await OpenSessionAsync();
            var doc = await BaseDoc.GetDocument(sessionAsync, type.Value, id);
            await sessionAsync.Commit();

            if (doc != null && (doc.UserId == App.Id || !doc.IsNotPosted)) {
                TryClose();
                Shell.OpenDoc(id, type.Value);
            }
            else {
                Manager.Warning($"Документ {CurrentReserveDoc.Value.DisplayDoc} №{CurrentReserveDoc.Value.NumberDoc} доступен для просмотра только в программе с ИД {doc?.UserId ?? CurrentReserveDoc.Value.UserId}.");
            }
        }

		/// <summary>
		/// The document type is mapped to a log type by enum name. A type with no log counterpart
		/// of the same name does nothing.
		/// </summary>
		public void OpenLogs()
        {
            if (!CanOpenLogs || !ShowReserveInfo || CurrentReserveDoc.Value.TypeDoc == InventoryDocType.EditStock)
                return;
            var ok = Enum.TryParse(CurrentReserveDoc.Value.TypeDoc.ToString(), out LogDocType logDocType);
            if (!ok)
                return;
            TryClose();
            Shell.Navigate(new ActionLog(logDocType, CurrentReserveDoc.Value.NumberDoc, 3));
        }

        /// <summary>
        /// Allowed only for marked stock that has no Sgtin rows yet. The first 14 characters of the
        /// scanned barcode, the length of a GTIN-14, become the new GTIN.
        /// </summary>
        public async void EditGtin()
        {
            if (!Stock.Value.IsMarking) {
                Manager.Warning("Редактирование невозможно, для выбранной позиции отсутствует Gtin");
                return;
            }

            await using var sessionAsync = await OpenSessionAsync();
            var sgtins = await sessionAsync.Query<Models.HonestSign.Sgtin>().Where(x => x.StockId == Stock.Value.Id).ToList();
            if (sgtins.Any()) {
                Manager.Warning("Редактирование невозможно, для выбранной позиции уже есть добавленные КИЗ");
                return;
            }

            var marking = new ScanMarking("У товара, для которого требуется отредактировать Gtin", false);
            await Dialog(marking);
            if (marking.Barcode != null) {
                ChangedGtin = true;
                var stock = Stock.Value;
                var waybillline = await sessionAsync.Query<WaybillLine>().Where(x => x.Id == stock.WaybillLineId)
                                      .Fetch(x => x.Waybill)
                                      .FirstOrDefault();
                var gtin = marking.Barcode.Substring(0, 14);
                stock.Gtin = gtin;
                // When the waybill line exists, it takes the same GTIN, its waybill is flagged
                // IsNew, and the change is logged on the waybill.
                if (waybillline != null) {
                    waybillline.Gtin = gtin;
                    var clientDocumentLog = new ClientDocumentLog(waybillline.Waybill, DocumentLogAction.UpdateGtin, Login, stock.Product, "GTIN",
                            "Значение изменено на '" + gtin + "'");
                    await sessionAsync.SaveNotNull(waybillline);
                    waybillline.Waybill.IsNew = true;
                    await sessionAsync.SaveNotNull(waybillline.Waybill);
                    await sessionAsync.Save(clientDocumentLog);
                }
                // The stock is saved and the GTIN change logged in this method's own session.
                // ChangedGtin stops OK from writing its reset or scan log afterwards.
                await sessionAsync.Save(stock);
                await sessionAsync.Save(new StockLog(stock.Id, nameof(stock.Gtin), gtin));
                await sessionAsync.Commit();
                Manager.Warning("Gtin успешно отредактирован");
            }
        }

        /// <summary>
        /// The quantity modes block shelf writing and skip the database save in OK.
        /// EditRetailCostAndQuantity also enforces two decimal places. EditStock, EditAll and
        /// EditAllWithoutRetailCost save with change logs, and loading by id always ends in
        /// EditStock.
        /// </summary>
        public enum Mode {
            EditStock,
            EditQuantity,
            EditRetailCostAndQuantity,
            EditAll,
            EditAllWithoutRetailCost,
        }
    }
}
