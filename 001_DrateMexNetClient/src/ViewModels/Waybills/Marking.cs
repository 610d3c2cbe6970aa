/*
 * View-model for a marking screen that collects scanned package codes (individual SGTIN codes and
 * SSCC shipping-package codes) for one inventory document and shows them per document line. Codes
 * live in the `lookup` dictionary: SSCC entries are keyed by the document id and SGTIN entries by
 * their line id. Every public constructor chains through `Marking(BaseDoc, ...)` to the protected
 * constructor, which wires the `CurrentLine` and `IsAllConfirm` subscriptions. Scans enter through
 * `BarcodeScanned` and are routed to either the SSCC or the SGTIN path. For waybills, database
 * change messages trigger a reload of the waybill or of the affected codes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Config.Caliburn.Conventions;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Dialogs;
using Common.Tools;
using Devart.Data;
using NHibernate.Linq;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Waybills
{
    public partial class Marking : SlimScreen, Inventory.IBarcodeRawAware
    {
        /// <summary>
        /// Rows of the document; selecting one through `CurrentLine` rebuilds `SgtinActions`, which
        /// holds only the codes shown for that row.
        /// </summary>
        public ReactiveCollection<MarkingLine> Lines { get; } = new ReactiveCollection<MarkingLine>();
        public ReactiveCollection<SgtinAction> SgtinActions { get; } = new ReactiveCollection<SgtinAction>();

        /// <summary>
        /// Kept only when the waybill constructor receives a non-empty list; otherwise it stays
        /// null.
        /// </summary>
        private List<SgtinAction> _initSgtinActions;

        /// <summary>
        /// When true, `BarcodeScannedAsync` rejects every scan. It is also set after the automatic
        /// save in the `IsAllConfirm` handler.
        /// </summary>
        private bool _readOnly;

        private bool _isStrictMarking;

        public virtual bool IsCloseWithoutConfirm { get; set; }

        public ReactiveCollection<NamedCommand> SgtinsAvailableForCurrentLine { get; } = new ReactiveCollection<NamedCommand>();
        public InventoryDocType TypeDoc { get; set; }
        public BaseDoc Doc { get; set; }
        public NotifyValue<MarkingLine> CurrentLine { get; set; }
        public NotifyValue<SgtinAction> CurrentSgtin { get; set; }
        public NotifyValue<bool> CanDelete { get; set; }
        public NotifyValue<bool> CanLostSgtin { get; set; }
        public NotifyValue<bool> CanExceptLostSgtin { get; set; }
        public NotifyValue<bool> CanLostSgtinFromList { get; set; }
        public NotifyValue<bool> CanOK { get; set; }
        public NotifyValue<bool> IsWarning { get; set; }
        public NotifyValue<bool> IsAllConfirm { get; set; }
        /// <summary>
        /// Lost codes can be entered only for write-off and return documents.
        /// </summary>
        public bool CanInputLostSgtins => TypeDoc == InventoryDocType.WriteoffDoc
            || TypeDoc == InventoryDocType.ReturnDoc;
        public bool CanScanSscc { get; }
        public NotifyValue<string> OKButtonText { get; set; }
        public List<SgtinAction> DeletedsgtinActions { get; set; }

        /// <summary>
        /// Flattens all groups of `lookup` into a new list, minus entries whose Id appears in
        /// `DeletedsgtinActions` when that list is set. For example, groups of 2 and 3 codes with
        /// one deleted give 4. Adding to the result does not touch `lookup`.
        /// </summary>
        public List<SgtinAction> AllSgtins => DeletedsgtinActions is null ? lookup.SelectMany(x => x.Value).ToList() :
            lookup.SelectMany(x => x.Value).ToList()
                .Where(x => !DeletedsgtinActions.Select(a => a.Id).Contains(x.Id)).ToList();

        /// <summary>
        /// Filled only by the constructor that takes `Inventory2Line` items.
        /// </summary>
        private MarkingLine[] preloadMarkingLines;

        protected Marking()
        {
            DisplayName = "Маркировка";
            OKButtonText.Value = "Закрыть без сохранения";
            // The document-level group (SSCC codes, keyed by `Doc.Id`) is added first, then the
            // selected line's group, so package codes are listed before that line's SGTIN codes.
            CurrentLine.Subscribe(x => {
                var list = new List<SgtinAction>();
                if (Doc != null) {
                    lookup.TryGetValue(Doc.Id, out var result);
                    if (result != null && result.Any()) { list.AddRange(result); }
                }

                if (x != null) {
                    lookup.TryGetValue(x.Id, out var result);
                    if (result != null && result.Any()) { list.AddRange(result); }

                    // The strict-accounting label is written to every item in the combined list,
                    // including the document-level SSCC entries.
                    if (CurrentLine.Value.Stock != null) {
                        list.Each(item => item.StrictAccounting = CurrentLine.Value.Stock.IsStrictMarking
                            ? "КИЗ строго учета" : "КИЗ не строго учета");
                    }
                }
                // Null when the selected line and the document have no codes.
                CurrentSgtin.Value = list.FirstOrDefault();
                CollectionHelper.Reset(SgtinActions, list);
                RefreshSgtinsCurrentLine();
            });

            IsCloseWithoutConfirm = false;
            CanOK.Value = true;
            IsAllConfirm.Value = true;
            // `IsAllConfirm` starts as true. The handler reacts to later changes, and when the
            // value is true it saves through `OK`, switches the form to read-only and closes it.
            IsAllConfirm
                .Changed()
                .Subscribe(async x =>
                {
                    if (IsAllConfirm.Value) {
                        await OK();
                        _readOnly = true;
                        TryClose();
                    }
                });
        }
        //Накладная
        public Marking(Waybill waybill, Stock stock, List<SgtinAction> sgtinActions)
        : this(waybill)
        {
            // This overrides the status check made by the chained constructor, so in this mode
            // even a closed waybill accepts scans.
            _readOnly = false;
            CanScanSscc = true;
            _stock = stock;
            if (sgtinActions != null && sgtinActions.Any()) {
                _initSgtinActions = sgtinActions;
            }
        }
        //Просмотр сохраненных КИЗов и SSCC
        public Marking(BaseDoc doc, Stock stock)
            : this(doc)
        {
            CanScanSscc = false;
            _stock = stock;
        }

        public Marking(BaseDoc doc, List<Inventory2Line> inventory2Lines)
            : this(doc)
        {
            CanScanSscc = false;
            // This runs after the chained constructor, so `TypeDoc` is already set when
            // `ToMarkingLines` copies it into each line.
            preloadMarkingLines = ToMarkingLines(inventory2Lines);
        }

        private MarkingLine[] ToMarkingLines(List<Inventory2Line> inventory2Lines)
        {
            // Lines are sorted by product. VAT treats a missing cost or rate as 0 and rounds to 2
            // places; for example, a cost of 110 at rate 10 gives 11.00. The cast of
            // `FactQuantity` drops any fractional part.
            return inventory2Lines.OrderBy(x => x.Product)
                .Select(x => new MarkingLine() {
                    Id = x.Id,
                    Product = x.Product,
                    Producer = x.Producer,
                    SerialNumber = x.SerialNumber,
                    Gtin = x.Gtin,
                    TypeDoc = TypeDoc,
                    Document = x,
                    Stock = x.Stock,
                    Exp = x.Exp,
                    Cost = x.RetailCost,
                    Vat = decimal.Round((x.RetailCost ?? 0) * (decimal)x.Nds.GetValueOrDefault() / 100, 2),
                    Quantity = (int)x.FactQuantity,
                    Multiplicy = x.Multiplicity,
                })
                .ToArray();
        }

        public Marking(BaseDoc doc, bool isStrictMarking = false, bool readOnly = default) : this()
        {
            _isStrictMarking = isStrictMarking;
            Doc = doc;
            TypeDoc = doc.GetDocType();
            // Each document type maps its own closed state to read-only. Write-off and return
            // documents are never read-only here, and any other type throws. The `readOnly`
            // argument can force read-only but cannot clear it.
            _readOnly = doc.GetDocType() switch
            {
                InventoryDocType.Waybill => ((Waybill) doc).Status == WaybillStatus.Closed,
                InventoryDocType.InventoryDoc => ((InventoryDoc) doc).Status == DocStatus.Closed,
                InventoryDocType.ReassessmentDoc => ((ReassessmentDoc) doc).Status == DocStatus.Closed,
                InventoryDocType.WriteoffDoc => false,
                InventoryDocType.ReturnDoc => false,
                InventoryDocType.DisplacementDoc => ((DisplacementDoc) doc).Status != 0 || ((DisplacementDoc) doc).IsReadOnly || ((DisplacementDoc) doc).IsOtherApp,
                InventoryDocType.Inventory2Doc => ((Inventory2Doc) doc).Status == DocStatus.Closed,
                InventoryDocType.ShippingDoc => ((ShippingDoc) doc).Status == DocStatus.Closed,
                InventoryDocType.QuarantineDoc => ((QuarantineDoc) doc).Status == DocStatus.Closed,
                InventoryDocType.Check => ((Check) doc).Status == CheckStatus.Closed,
                _ => throw new NotImplementedException(),
            } || readOnly;

            // Closed write-off and return documents are tracked by this separate flag, because the
            // switch above leaves them editable.
            IsExpenditureDocClosed = false;
            if (doc.GetDocType() == InventoryDocType.WriteoffDoc && ((WriteoffDoc) doc).Status == DocStatus.Closed 
                || (doc.GetDocType() == InventoryDocType.ReturnDoc && ((ReturnDoc)doc).Status == DocStatus.Closed)) {
                IsExpenditureDocClosed = true;
            }
            // Inventory documents validate codes as new ones; every other type expects codes that
            // already exist.
            SgtinValidationMode = doc.GetDocType() == InventoryDocType.InventoryDoc
                ? ValidationMode.NewSgtin
                : ValidationMode.ExistSgtin;
            if (doc.GetDocType() == InventoryDocType.Check) {
                _check = (Check) doc;
            }

            // Only waybills get SSCC scanning and the two database listeners; both subscriptions
            // are held in `OnCloseDisposable`.
            if (TypeDoc == InventoryDocType.Waybill) {
            CanScanSscc = true;

                OnCloseDisposable.Add(Bus.Listen<DbChangedMessage>().Where(x => x.Type == typeof(Waybill))
                    .ObserveOn(UiScheduler)
                    .SelectMany(x => Observable.FromAsync(() => ReloadWaybill(x)))
                    .Subscribe(x => { }));

                // `Throttle` passes on only the last `SgtinAction` change message of a burst, so
                // only that message's ids are reloaded.
                OnCloseDisposable.Add(Bus.Listen<DbChangedMessage>().Where(x => x.Type == typeof(SgtinAction))
                    .Throttle(Consts.LoadOrderHistoryTimeout).ObserveOn(UiScheduler)
                    .SelectMany(x => Observable.FromAsync(() => ReloadSgtins(x)))
                    .Subscribe(x => { }));
            }

            // These two flags are static, so setting them here affects every instance.
            IsOpenedNewWindowMarkingReturnDoc = true;
            WaybillDetails2.IsMarkingWater = false;
        }

        public ValidationMode SgtinValidationMode { get; set; }

        public static bool CanPostReturnDoc { get; set; }

        public static bool IsOpenedNewWindowMarkingReturnDoc { get; set; }

        public bool IsExpenditureDocClosed { get; set; }

        /// <summary>
        /// This acts only on messages that name this waybill. If the stored status still matches,
        /// the data is reloaded. If the waybill is gone or its status changed, the form closes
        /// without asking.
        /// </summary>
        private async Task ReloadWaybill(DbChangedMessage message)
        {
            if (IsActive && message.Ids != null && message.Ids.Contains(Doc.Id)) {
                var waybill = (Waybill)Doc;
                var actual = await Session(s => s.Query<Waybill>().FirstOrDefault(x => x.Id == Doc.Id));
                if (actual != null && actual.Status == waybill.Status) {
                    await Load();
                }
                else {
                    IsCloseWithoutConfirm = true;
                    TryClose();
                }
            }
        }

        /// <summary>
        /// Messages that mention none of the codes currently held are ignored.
        /// </summary>
        private async Task ReloadSgtins(DbChangedMessage message)
        {
            if (!IsActive || message.Ids == null || !message.Ids.Any()
                || !AllSgtins.Any(s => message.Ids.Contains(s.Id))) {
                return;
            }

            var reloaded = await Session(s => s.Query<SgtinAction>().Where(x => message.Ids.Contains(x.Id)).ToList());
            foreach (var sgtinAction in reloaded) {
                // Reloaded codes are matched to held ones by their code text, not by Id.
                var current = AllSgtins.FirstOrDefault(x => x.SgtinOrSscc == sgtinAction.SgtinOrSscc);
                var id = sgtinAction.IsSgtin ? sgtinAction.DocLineId : sgtinAction.DocId;
                // Codes whose group is not on this screen are skipped.
                if (!lookup.TryGetValue(id, out var group)) {
                    continue;
                }
                // A code that was not held yet is appended to its group. A known code is replaced
                // at the same index, so the order of the list is kept.
                if (current == null) {
                    group.Add(sgtinAction);
                }
                else {
                    var i = group.IndexOf(current);
                    group.RemoveAt(i);
                    group.Insert(i, sgtinAction);
                }
            }

            // Refreshing `CurrentLine` makes the `CurrentLine` subscription rebuild `SgtinActions`
            // from the updated groups.
            CurrentLine.Refresh();
            UpdateCounts(null);
        }

        /// <summary>
        /// Read-only forms get a view-mode suffix in the window title.
        /// </summary>
        protected override void OnInitialize()
        {
            base.OnInitialize();
            if (_readOnly) {
                DisplayName += " - режим просмотра";
            }
            RefreshAfterConfirmed();
        }

        /// <summary>
        /// Synchronous scanner callback; the async work and its errors are handed to
        /// `ViewModelHelper.ProcessResult`.
        /// </summary>
        public void BarcodeScanned(string barcode, string rawBarcode)
        {
            ViewModelHelper.ProcessResult(BarcodeScannedAsync(barcode, rawBarcode));
        }

        /// <summary>
        /// The read-only check comes first. A code matching the SSCC pattern takes the SSCC path
        /// only when SSCC scanning is allowed; otherwise it is treated as an SGTIN.
        /// </summary>
        public async Task BarcodeScannedAsync(string scanCode, string rawBarcode = null)
        {
            if (_readOnly) {
                Manager.Warning("Форма находится в режиме просмотра, изменения не будут сохранены!");
                return;
            }

            if (CanScanSscc && SgtinAction.IsMatchSscc(scanCode)) {
                await BarcodeScannedSscc(scanCode);
                return;
            }

            await BarcodeScannedSgtin(scanCode, rawBarcode);
        }

        private async Task BarcodeScannedSscc(string sscc)
        {
            // This stays `Guid.Empty` unless a waybill line is chosen below.
            var selectedWaybillLineId = Guid.Empty;

            AssertSscc(sscc);
            sscc = SgtinAction.NormalizeSscc(sscc);
            //Проверка, чтобы не дать завести SSCC в другой таре
            var ssccItem = await Query(s => s.Query<SgtinAction>()
                .FirstOrDefault(x => x.Sgtin == null && x.Sscc == sscc && x.TypeDoc == TypeDoc));

            // The SSCC is rejected only when it is recorded on another document that can still be
            // loaded; if that document is not found, the scan goes on.
            if (ssccItem != null && ssccItem.DocId != Doc.Id) {
                var doc = await Query(s => BaseDoc.GetDocument(s, ssccItem.TypeDoc, ssccItem.DocId));
                if (doc != null) {
                    throw new EndUserException(
                        $"SSCC (код третичной упаковки) '{sscc}' уже был учтен в документе {doc.DisplayName} '{doc.NumberDoc} от {doc.Date}'");
                }
            }

            if (ssccItem != null && ssccItem.Confirmed) {
                throw new EndUserException("Код SSCC (код третичной упаковки) '" + sscc + "' подтвержден!");
            }

            var nameProduct = string.Empty;
            // If there is no stock, or the stock is not on hold, the user must pick the waybill
            // line for the package, and cancelling aborts the scan. Stock that is on hold supplies
            // its own line and product.
            if (Doc is Waybill doc2) {
                if (_stock is null || _stock != null && _stock.Status != StockStatus.OnHold) {
                    var dlg = new AddShippingPackage(doc2);
                    await Dialog(dlg);
                    if (!dlg.IsOk){
                        throw new EndUserException("SSCC не добавлен. Нужно выбрать партию, к которой относится SSCC.'");
                    }

                    selectedWaybillLineId = dlg.CurrentItem?.Value?.Id ?? selectedWaybillLineId;
                    nameProduct = dlg.CurrentItem?.Value?.Product ?? nameProduct;
                }
                // Это проверка: Если остаток партии в "Ожидании"
                else if (_stock != null) {
                    selectedWaybillLineId = _stock.WaybillLineId;
                    nameProduct = _stock.Product;
                }
            }
            
            // Makes sure the document-level group exists before it is read below.
            if (!lookup.ContainsKey(Doc.Id)) {
                lookup[Doc.Id] = new List<SgtinAction>();
            }
            //проверка что бы пользователь не пытался отсканировать SSCC при не сработанном Confirm для КИЗа
            if (!lookup[Doc.Id].Any(x => x.Confirmed)) {
                Manager.Warning("Был отсканирован код SSCC (код третичной упаковки) для партии товара "
                    + nameProduct
                    + ", после оприходования накладной " +
                    "вся партия будет иметь статус Допоставка." +
                    "" +
                    "Вы можете продолжать сканировать коды SSCC и/или КИЗы требующие подтверждения!");
            }

            // An SSCC already held in memory is reused. A new one goes to the top of the visible
            // list and into the document-level group.
            ssccItem = lookup[Doc.Id].Where(x => x.Sscc == sscc).FirstOrDefault();
            //Если SSCC не нашли, то добавляем
            if (ssccItem == null) {
                ssccItem = new SgtinAction {
                    Sscc = sscc,
                    DocId = Doc.Id,
                    DocLineId = selectedWaybillLineId,
                    TypeDoc = TypeDoc,
                    Address = Doc.Address,
                    IsNew = true,
                };
                SgtinActions.Insert(0, ssccItem);
                lookup[Doc.Id].Add(ssccItem);
            }

            // A second scan of an SSCC that is already confirmed is rejected.
            if(ssccItem.Confirmed) {
                throw new EndUserException("Код SSCC (код третичной упаковки) '" + sscc + "' подтвержден!");
            }

            ssccItem.Confirm();
            CurrentSgtin.Value = ssccItem;
            UpdateCounts();
        }

        /// <summary>
        /// Does nothing when either argument is null and returns the action unchanged. Otherwise it
        /// adds the action to the visible list and to the line's group, creating the group on first
        /// use.
        /// </summary>
        private SgtinAction AddSgtin(MarkingLine line, SgtinAction sgtinAction)
        {
            if (line != null && sgtinAction != null) {
                if (!lookup.ContainsKey(line.Id)) {
                    lookup[line.Id] = new List<SgtinAction>();
                }
                SgtinActions.Add(sgtinAction);
                lookup[line.Id].Add(sgtinAction);
            }
            return sgtinAction;
        }

        private List<SgtinAction> _deletedSgtinActions = new List<SgtinAction>();
        private Check _check;
        private Stock _stock;

        /// <summary>
        /// Groups of codes keyed by document id for SSCC entries and by line id for SGTIN entries.
        /// The lists are shared with `AllSgtins` and the `CurrentLine` rebuild, so changing a group
        /// changes what both see.
        /// </summary>
        private Dictionary<Guid, List<SgtinAction>> lookup = new Dictionary<Guid, List<SgtinAction>>();
    }
}
