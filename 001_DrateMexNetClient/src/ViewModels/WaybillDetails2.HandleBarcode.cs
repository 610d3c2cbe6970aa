/*
 * Handles one scanned code for the open waybill. A marking code is split into its GTIN and EAN-13
 * parts, and the code is matched against visible waybill lines. Before any line is touched, a
 * session recomputes the waybill's all-marking-confirmed flag, counts the confirmed codes on the
 * first matching unconfirmed line, and saves the waybill. Then the current line, another matching
 * line, or a new line picked from the catalog is confirmed with the scan.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory;
using DrateMex.Net.Client.ViewModels.Waybills;
using NHibernate.Linq;
using SgtinStatus = DrateMex.Net.Client.Models.Inventory.SgtinActionStatus;

namespace DrateMex.Net.Client.ViewModels
{
    public partial class WaybillDetails2 : SlimScreen, IPrintable, IBarcodeAware
    {
        private async Task HandleBarcode(string barcode)
        {
            if (Waybill.Value.Status == WaybillStatus.Closed) {
                Manager.Warning("Редактирование оприходованной накладной невозможно");
                return;
            }
            string gtin = null;
            var ean13 = barcode;
            // For a marking code, the first 14 characters are the GTIN and the EAN-13 is that GTIN
            // without its first character. For example, a code beginning "04601234567890" gives
            // gtin "04601234567890" and ean13 "4601234567890". A plain barcode keeps gtin null.
            if (SgtinAction.IsMatchSgtin(barcode)) {
                gtin = barcode.Substring(0, 14);
                ean13 = gtin.Substring(1, 13);
            }
            // Where() never returns null, so the null checks below are redundant. Only the first
            // unconfirmed visible line matching the scanned codes is checked for confirmed codes.
            var barcodeLine = Waybill.Value.Lines.Where(l => !l.Hidden && l.Confirmed == false
                && l.Barcode == ean13 && l.Gtin == gtin).ToList();
            // Stays 0 when no line matches. Otherwise it counts the visible, confirmed codes with
            // UpdateRules status on the first matching line.
            var reload = 0;

            await using (var localSession = await OpenSessionAsync()) {
                // The flag is recomputed and saved here so that the check further down sees the
                // current state, not the state from before the scan.
                Waybill.Value.IsAllMarkingConfirmed = await Waybill.Value.DefineIsAllMarkingConfirmed(localSession);

                if (barcodeLine != null && barcodeLine.Any()) {
                    var sgtinCodes = await localSession.Query<SgtinAction>()
                        .Where(x => x.DocLineId == barcodeLine.First().Id
                            && !x.Hidden
                            && x.Status == SgtinStatus.UpdateRules
                            && x.Confirmed)
                        .ToList();
                    if (sgtinCodes.Any()) {
                        reload = sgtinCodes.Count;
                    }
                }
                await localSession.Save(Waybill.Value);
                await localSession.Commit();
            }

            // For example, a line with Quantity 5 and 5 such confirmed codes stops the scan here.
            if (barcodeLine != null && barcodeLine.Any() && reload >= barcodeLine.First().Quantity) {
                Manager.Warning($"Все единицы товара {barcodeLine.First().Product} подтверждены");
                return;
            }

            if (Waybill.Value.IsAllMarkingConfirmed) {
                Manager.Warning("Все маркированные позиции данной накладной подтверждены");
                return;
            }

            // A scan that arrives during another async operation is dropped, not queued, although
            // the waybill was already saved above.
            if (IsAsyncOperationInProgress)
                return;

            // The current line takes the scan only if it has no EAN13 yet and, for a marking code,
            // its Gtin equals the scanned GTIN.
            if (CurrentWaybillLine.Value != null
                && string.IsNullOrEmpty(CurrentWaybillLine.Value.EAN13)
                && (gtin == null || CurrentWaybillLine.Value.Gtin == gtin)
            ) {
                //для существующих строк восстанавливаем штрихкод из ввода, не стоит ожидать что товаровед
                //проставит штрих код, если он не ожидается
                CurrentWaybillLine.Value.EAN13 = ean13;
                await TryConfirm(CurrentWaybillLine.Value, barcode);
            }
            else {
                // Gtin must match too, so a plain barcode (gtin null) only matches lines that have
                // no GTIN.
                var found = Waybill.Value.Lines.FirstOrDefault(l => l.Barcode == ean13
                    && l.Gtin == gtin
                    && !l.Hidden);
                if (await TryConfirm(found, barcode)) {
                    await using (var localSession = await OpenSessionAsync()) {
                        // Enabled when any code on the current line lacks either its Sgtin or its
                        // Sscc.
                        CanEditGtin.Value = await localSession.Query<SgtinAction>()
                            .Any(x => x.DocLineId == CurrentWaybillLine.Value.Id
                            && !(x.Sgtin != null && x.Sscc != null));
                    }
                }
                else {
                    // The catalog lookup runs only for waybills that are editable or created by
                    // the user, and it matches on ean13 alone.
                    if (Waybill.Value.IsEditableOrCreatedByUser) {
                        //штрих-код не заматчился на существущие строки, выполним быстрый поиск
                        //в каталоге
                        var product = await Session(s => s.Query<BarcodeProducts>().Fetch(x => x.Product)
                            .FirstOrDefault(x => x.Barcode == ean13));
                        if (product == null) {
                            Manager.Notify($"Товар по штрихкоду '{ean13}' не найден");
                        }
                        else {
                            // An editable waybill that was not created by the user may not gain
                            // new lines.
                            if (Waybill.Value.IsEditable && !Waybill.Value.IsCreatedByUser) {
                                Manager.Warning("Добавление новой позиции в накладную в режиме редактирования накладной невозможно");
                                return;
                            }

                            // The catalog product and producer are passed to the dialog, and
                            // AddLine builds the new line from the dialog's result.
                            var add = new AddWaybillLineFromCatalog(product.Product.GuidId, product.Producer.Id);
                            await Dialog(add);
                            var line = await AddLine(add);
                            // The scanned codes are stored on the new line AddLine saved, so that
                            // later scans match it.
                            line.EAN13 = ean13;
                            line.Barcode = ean13;
                            line.Gtin = gtin;
                            await Session(s => s.Update(line));
                            // Marking can be opened only when the scan confirms the newly added
                            // line.
                            if (await TryConfirm(line, barcode)) {
                                CanOpenMarking.Value = true;
                            }
                        }
                    }
                    else {
                        // When no line matched, the message names the full scanned code and says
                        // whether it was a plain barcode or a marking code. When a line matched
                        // but TryConfirm refused it, the line is reported as fully confirmed.
                        if (found == null) {
                            Manager.Warning(gtin == null ? $"Товар по штрихкоду '{barcode}' не найден" : $"Товар по КИЗ '{barcode}' не найден");
                        }
                        else {
                            Manager.Notify($"Товар '{found.Product}' подтвержден полностью");
                        }
                    }
                }
            }
        }
    }
}
