/*
 * Validates a scanned marking code (SGTIN) and binds it to a line of the current marking document.
 * It first rejects codes already recorded for another document of the same type in the database.
 * It then resolves the action from the in-memory AllSgtins list, or picks a document line by the
 * GTIN prefix; when only a waybill line's EAN-13 matches, the user can have that line's GTIN
 * rewritten. Stock and availability checks run in a session opened for the scan and depend on
 * SgtinValidationMode and TypeDoc. Finally the action is created if needed, confirmed and made
 * current, working on the shared Lines, lookup, SgtinActions and CurrentLine state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.ViewModels.Inventory;
using Caliburn.Micro;
using Common.Tools;
using NHibernate.Criterion;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Waybills
{
    public partial class Marking : SlimScreen, IBarcodeRawAware
    {
        /// <summary>
        /// Rejections are reported by throwing EndUserException. A scan ends either with the action
        /// confirmed at the bottom, or through an exception, or through one of the two returns in
        /// the GTIN-correction dialog. rawSgtin is not checked; it is only stored on the action as
        /// scanned.
        /// </summary>
        private async Task BarcodeScannedSgtin(string sgtin, string rawSgtin)
        {
            // The format check comes first, so no query runs for a code that is not a marking
            // code.
            if (!SgtinAction.IsMatchSgtin(sgtin))
                throw new EndUserException($"Код '{sgtin}' не является КИЗ (кодом маркировки). Если Вы уверены, что сканируете КИЗ проверьте настройки Вашего сканера");

            MarkingLine line = null;
            SgtinAction sgtinAction = null;
            // Set only when a waybill line was chosen by GTIN; it later marks the action as
            // CreatedSgtin.
            var IsNewSgtinWaybill = false;

            // Check invoices skip the cross-document duplicate search; only the in-memory list and
            // the availability checks below apply to them.
            if (TypeDoc != InventoryDocType.CheckInvoice )
            {
                //Ищем в исходящих накладных дубликат
                var actions = await Query(s => s.Query<SgtinAction>().Where(x =>
                    x.Sgtin == sgtin && x.TypeDoc == TypeDoc && x.DocId != Doc.Id).ToList());
                if (actions.Any())
                {
                    BaseDoc doc;
                    // For these outgoing types a code may appear in several documents, so only an
                    // unposted one blocks the scan. If every matching document is posted, doc
                    // stays null and the scan goes on.
                    if (TypeDoc == InventoryDocType.ReturnToSupplier || TypeDoc == InventoryDocType.ActWriteoff  || TypeDoc == InventoryDocType.ExpenseInvoice)
                    {
                        //Проводиться может несколько документов, поэтому ищем любой непроведенный
                        var docIds = actions.Select(x => x.DocId).ToList();
                        var docs = await Query(s => BaseDoc.GetDocuments(s, TypeDoc, docIds));
                        doc = docs.FirstOrDefault(x => x.IsNotPosted);
                    }
                    else
                    {
                        // The action taken here is used only to load its document; the in-memory
                        // search further down replaces it.
                        sgtinAction = actions.FirstOrDefault();
                        doc = await Query(s => BaseDoc.GetDocument(s, sgtinAction.TypeDoc, sgtinAction.DocId));
                    }

                    //Если документ найден
                    if (doc != null)
                    {
                        //Один КИЗ нельзя приходовать несколько раз
                        var sgtinAnotherDoc = await Query(s => s.Query<SgtinAction>().FirstOrDefault(x =>
                            x.Sgtin == sgtin &&
                            x.TypeDoc == InventoryDocType.InventoryDoc && !x.Hidden));

                        // A duplicate is rejected outright unless the other document is a waybill
                        // or inventory document and a visible inventory action exists for the
                        // code. Even then the second check rejects it if that inventory action is
                        // in Error or Refused, or was Sent or Received less than 7 days ago, or
                        // waits for a session with no send date. For example, Received with
                        // DateSend 3 days ago is rejected, while 10 days ago is let through.
                        if (doc.GetDocType() != InventoryDocType.Waybill && doc.GetDocType() != InventoryDocType.InventoryDoc
                                                                      || sgtinAnotherDoc == null)
                            throw new EndUserException($"КИЗ (код маркировки) '{sgtin}' уже был учтен в документе {doc.DisplayName} '{doc.NumberDoc} от {doc.Date}'");

                        // Разрешаем приходование этого КИЗа, вызвано тем что чз отдает перепроверку
                        // нельзя так же допустить, если позицию в накладной ошибочно предали вместе с кизами
                        if (sgtinAnotherDoc.Status == SgtinActionStatus.Error ||
                            sgtinAnotherDoc.Status == SgtinActionStatus.Refused ||
                            (((sgtinAnotherDoc.Status == SgtinActionStatus.Sent ||
                               sgtinAnotherDoc.Status == SgtinActionStatus.Received) &&
                              sgtinAnotherDoc.DateSend != null &&
                              Math.Abs((DateTime.Now - sgtinAnotherDoc.DateSend.Value).TotalDays) < 7)
                            || sgtinAnotherDoc.Status == SgtinActionStatus.W4Session && sgtinAnotherDoc.DateSend == null))
                            throw new EndUserException(
                                $"КИЗ (код маркировки) '{sgtin}' уже был учтен в документе {doc.DisplayName} '{doc.NumberDoc} от {doc.Date}'. Необходимо выполнить возврат поставщику. Если документ отправлен в чз, то необходимо обратиться к поставщику");
                    }
                }
            }

            // Several in-memory actions for one code are accepted only when one of them belongs to
            // a line flagged IsNotValidUnpacked; otherwise the scan is rejected as a duplicate.
            var sgtinActions = AllSgtins.Where(x => x.Sgtin == sgtin).ToList();
            if (sgtinActions.Count > 1)
            {
                var unpackLine = Lines.FirstOrDefault(x =>
                    x.IsNotValidUnpacked && sgtinActions.Any(i => x.Id == i.DocLineId));
                if (unpackLine == null)
                    throw new EndUserException(
                        "Обнаружен дублирующийся КИЗ, вам необходимо удалить повторяющийся КИЗ");

                // OK picks the unpacked line's action and Cancel picks the first action on any
                // other line. The actions of the lines not chosen are removed from lookup near the
                // end.
                if (Confirm(
                    $"Вы хотите подтвердить КИЗ у распакованного остатка '{unpackLine.Product} - {unpackLine.DisplayQuantity}'"))
                    sgtinAction = sgtinActions.First(x => x.DocLineId == (unpackLine?.Id));
                else
                    sgtinAction = sgtinActions.First(x => x.DocLineId != (unpackLine?.Id));
            }
            else
                sgtinAction = sgtinActions.FirstOrDefault();

            //Добавление к существующей строке
            //не может быть SgtinActions (несколько записей) при многопартионном товаре
            if (sgtinAction != null)
            {
                // Unconfirmed actions that come from an aggregation order are refused here.
                if (sgtinAction.TypeDoc == InventoryDocType.AggregationOrder && !sgtinAction.IsConfirmed)
                    throw new EndUserException(
                        $"Вы сканируете КИЗ (код маркировки) товара, который был добавлен в третичной упаковке (SSCC), обратитесь к сотруднику который работает с выгрузкой данных в Честный знак");

                // A waybill action whose line is not in Lines belongs to another waybill, so its
                // document is loaded only to name it in the error.
                if (sgtinAction.TypeDoc == InventoryDocType.Waybill && !Lines.Any(i => sgtinAction.DocLineId.Equals(i.Id)))
                {
                    var doc = await Query(s => BaseDoc.GetDocument(s, sgtinAction.TypeDoc, sgtinAction.DocId));
                    throw new EndUserException(
                        $"КИЗ (код маркировки) '{sgtin}' уже был учтен в документе {doc.DisplayName} '{doc.NumberDoc}' от {doc.Date}");
                }
                // First expects the action's DocLineId to be among Lines; the waybill case without
                // such a line was rejected just above.
                line = Lines.First(x => x.Id == sgtinAction.DocLineId);
            }
            else if (TypeDoc == InventoryDocType.Waybill)
            {
                //Неактивные строки более низко в списке
                line = Lines.Where(x => sgtin.Substring(0, 14) == x.Gtin).OrderBy(x => x.Confirmed).FirstOrDefault();
                // The match compares the first 14 characters of the code with each line's Gtin.
                // Ordering by Confirmed puts unconfirmed lines (false) first, so an unfinished
                // line is filled before a completed one.
                IsNewSgtinWaybill = true;
                // если GTIN в коде маркирвания не совпадает
                // но поставщик был ошибся привязкой штрих-кодом Gtin-EAN13
                // накладная в состоянии редактиуемая и не создана вручную
                if (line ==  null && Doc.IsNotPosted && !((Waybill)Doc).IsCreatedByUser)
                {
                    // Characters 1 to 13 are the GTIN without its leading digit, which is the
                    // EAN-13 when the GTIN-14 is a zero-padded EAN-13. For example, a code
                    // starting with "0" and then thirteen digits D is compared with an EAN13 of D.
                    // Only lines with no codes yet qualify.
                    MarkingLine lineWithEAN13 = Lines.Where(x=> sgtin.Substring(1,13) == x.EAN13 && x.CountSgtins == 0).FirstOrDefault();
                    if (lineWithEAN13 != null)
                    {
                        // The matched line is made current before the questions, so it is the
                        // selected line while the user answers.
                        if(CurrentLine.Value != lineWithEAN13) CurrentLine.Value = lineWithEAN13;
                        if (Manager.Question(
                            $"Отсканированный КИЗ '{sgtin}' ссылается на GTIN '{sgtin.Substring(0, 14)}', не соответствует ни одному из Gtin в накладной. " +
                            $"Однако в накладной есть товар, который соответствует Вашей упаковке по Штрих-Коду, а именно:\n{lineWithEAN13.Product} {lineWithEAN13.Producer} в количестве: {lineWithEAN13.DisplayQuantity}, для него указан GTIN: {lineWithEAN13.Gtin}.\n"+ 
                            $"Если Вы уверены, что это именно тот товар, а поставщик ошибся с GTIN, мы можем отредактировать накладную и прописать для этой позиции GTIN, который соответствует товару, КИЗ которого Вы только что отсканировали, - это позволит Вам оприходовать этот товар.", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                        {

                            // A second confirmation is needed before the GTIN is rewritten.
                            // Cancelling either question returns without binding the code and
                            // without an exception.
                            if (Manager.Question($"Вы действительно считаете, что для товара из накладной N {Doc.NumberDoc} от {Doc.Date.ToShortDateString()} от поставщика {((Waybill)Doc).SupplierName}:\n" +
                                $"{lineWithEAN13.Product} {lineWithEAN13.Producer} в количестве: {lineWithEAN13.DisplayQuantity}, для него указан GTIN: {lineWithEAN13.Gtin}, поставщик ошибся в написании GTIN, тогда GTIN для этой позиции '{lineWithEAN13.Gtin}' будет заменен на '{sgtin.Substring(0, 14)}' и отсканированный КИЗ будет корректно привязан к этой накладной?", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                            {
                                //подменяем gtin
                                string gtin = sgtin.Substring(0, 14);
                                // The new GTIN is saved through the WaybillLine entity first. The
                                // same value is then copied to the marking line, the matching line
                                // of the loaded waybill and the line's stock, so the in-memory
                                // state agrees with what was stored.
                                await Session(s =>
                                {
                                    var objDB = s.Load<WaybillLine>(lineWithEAN13.Id);
                                    objDB.UpdateGtin(s, Login, gtin);
                                });
                                
                                lineWithEAN13.Gtin = gtin;
                                var waybill = Doc as Waybill;
                                var objBill = waybill?.Lines.FirstOrDefault(l => l.Id == lineWithEAN13.Id);
                                if (objBill != null) objBill.Gtin = gtin;
                                line = lineWithEAN13;
                                if (line.Stock != null) line.Stock.Gtin = gtin;
                            }
                            else
                            {
                                // остаемся на предыдущем экране
                                return;
                            }
                        }
                        else
                        {
                            Manager.Notify(
                                $"Вам необходимо либо обратиться к поставщику {((Waybill)Doc).SupplierName} за накладной с корректным Gtin или заменой товара, либо отредактировать накладную самостоятельно, через перевод накладной в \"Редактируемые\" на странице \"Детализация накладной\" при открытии формы для редактирования (открывается по кнопке \"Редактировать строку\").");
                            return;
                        }

                    }
                    else
                    {
                        // No line shares the GTIN, and no line without codes shares the EAN-13, so
                        // the user must correct the waybill before scanning again.
                        throw new EndUserException(
                            $"Отсканированный КИЗ '{sgtin}' ссылается на GTIN '{sgtin.Substring(0, 14)}', не соответствует " +
                            $"ни одному из Gtin в накладной.\nВам необходимо либо обратиться к поставщику {((Waybill)Doc).SupplierName} за накладной с корректным Gtin или " +
                            $"заменой товара, либо, если Вы уверены, отредактировать накладную самостоятельно, через перевод накладной в \"Редактируемые\" на странице \"Детализация накладной\" " +
                            $"при открытии формы для редактирования (открывается по кнопке \"Редактировать строку\")." +
                            $"После чего продолжить процедуру приходования накладной, вновь отсканировав проблемный КИЗ.");
                    }

                }
            }

            // Reached with line null when a waybill is posted or user-created and no GTIN matched,
            // or for other document types when no in-memory action exists for the code.
            if (line == null)
                throw new EndUserException(TypeDoc == InventoryDocType.Waybill
                    ? $"Отсканированный КИЗ (код маркировки) '{sgtin}' не соответствует ни одному коду Gtin в документе"
                    : $"КИЗ (код маркировки) {sgtin} не найден среди списка КИЗ");

            //КИЗ отсканирован
            //строка подсвечена - "привяжи к ней КИЗ.
            //скорее всего строка с количеством 2.
            //Хоть один КИЗ привязанный.
            //Вторичка "5-ВторыеКОрОбы.PNG"(вторая потребность вложенная в первую).
            CurrentLine.Value = line;

            // Checked after CurrentLine is set, so a fully scanned line is still the selected one
            // when the error is shown.
            if (line.Confirmed)
                throw new EndUserException($"Все позиции товара с кодом Gtin {line.Gtin} отсканированы");

            // The session is disposed when the method exits, and the commits below cover only the
            // work done in it.
            await using var db = await OpenSessionAsync();

            // Computed once and used by both the check-invoice branch and the transfer branch.
            var checked_CISVbase = await db.Query<Sgtin>().Any(x => x.Code == sgtin && x.IsNotAvailable);
            if (SgtinValidationMode == ValidationMode.ExistSgtin)
            {
                if (TypeDoc == InventoryDocType.CheckInvoice)
                {
                    // IsCheckWithViolation lets a check accept codes marked not available. New
                    // actions for checks are built from the CheckLine.
                    if (!Frontend.IsCheckWithViolation && checked_CISVbase)
                        throw new EndUserException($"Отсканированный КИЗ не доступен для продажи (не получено подтверждение ФГИС МДЛП)");

                    if (sgtinAction == null)
                        sgtinAction = AddSgtin(line, new SgtinAction(sgtin, (CheckLine)line.Document));
                }
                else
                {
                    if ((TypeDoc == InventoryDocType.ReplenishInvoice
                        || TypeDoc == InventoryDocType.ActWriteoff
                        || TypeDoc == InventoryDocType.ExpenseInvoice
                        ) && checked_CISVbase)
                        throw new EndUserException($"Отсканированный КИЗ не доступен для перемещения (не получено подтверждение ФГИС МДЛП)");

                    // Stock validation runs only while the expenditure document is open, and it is
                    // committed at once, before the later checks that can still throw.
                    if (line?.Stock != null && !IsExpenditureDocClosed)
                    {
                        await line.Stock.ValidateSgtin(db, sgtin);
                        await db.Commit();
                    }

                    var docLine = line.TypeDoc == InventoryDocType.Waybill && line.Document is WaybillLine item
                                     ? item
                                     : null;
                    // Forward acceptance needs a matched receiver notification (HsDocumentId) and
                    // a code already listed for the line, so a code not listed beforehand cannot
                    // be added to such a line.
                    if (docLine != null && docLine.AcceptType == AcceptType.Forward)
                    {
                        if (docLine.Waybill.HsDocumentId == null)
                            throw new EndUserException("Для позиции с прямым подтверждением требуется сопоставление накладной и уведомления получателя об отгрузке лекарственных препаратов со склада отправителя (601)");
                    }

                    if (sgtinAction == null && docLine != null && docLine.AcceptType == AcceptType.Forward)
                        throw new EndUserException($"КИЗ (код маркировки) {sgtin} не найден среди списка КИЗ");

                    //подтверждаем КИЗ только в том случае если собираем сроки из случайных партий
                    if (line.IsPosted && line.Stock != null && lookup.ContainsKey(line.Id))
                    {
                        // Only the line's confirmed SGTIN entries count, minus those whose codes
                        // are bound to another stock. Example: Quantity 2,
                        // WaitConfirmSgtinQuantity 0 and ReservedQuantity 0, with four confirmed
                        // codes of which two belong to other stocks, gives 2 <= 4 - 2, so the scan
                        // is refused; with three other-stock codes it passes. The check is skipped
                        // when the expenditure document is closed or DeletedsgtinActions is set.
                        var sgtins = lookup[line.Id]
                            .Where(x => x.Confirmed && x.IsSgtin)
                            .Select(x => x.Sgtin)
                            .ToArray();

                        var otherSgtins = await Session(s => s.Query<Sgtin>()
                            .Where(x => x.StockId != line.Stock.Id)
                            .Where(x => sgtins.Contains(x.Code))
                            .ToList());

                        if (line.Stock.Quantity
                            + line.Stock.WaitConfirmSgtinQuantity
                            + line.Stock.ReservedQuantity
                            <= sgtins.Length - otherSgtins.Count
                        && !IsExpenditureDocClosed && DeletedsgtinActions == null
                        )
                            throw new EndUserException($"По товару '{line.Product}' нет достаточного остатка (т.е. для каждого товара из этой партии на остатке уже есть отсканированный КИЗ).");
                    }
                }
            }
            else
            {
                // In the other validation mode the code must not yet be bound to any stock. The
                // owning stock is loaded only to name it in the error.
                var sgtinItem = await db.Query<Sgtin>().FirstOrDefault(x => x.Code == sgtin);
                if (sgtinItem?.StockId != null)
                {
                    var stock = await db.Query<Stock>().FirstOrDefault(x => x.Id == sgtinItem.StockId);
                    throw new EndUserException($"КИЗ '{sgtin}' уже используется для партии товара {stock}");
                }
                await db.Commit();
            }

            // The action is created for the document and line when neither the in-memory list nor
            // the check-invoice branch supplied one.
            if (sgtinAction == null)
                sgtinAction = AddSgtin(line, new SgtinAction(sgtin, Doc, line.Document));
            // RawSgtin and CreatedSgtin are set before the already-confirmed check, so they also
            // stay on an action that is rejected there.
            sgtinAction.RawSgtin = rawSgtin;

            if (IsNewSgtinWaybill)
            {
                sgtinAction.CreatedSgtin = true;
            }

            if (sgtinAction.Confirmed)
                throw new EndUserException($"КИЗ (код маркировки) '{sgtin}' уже подтвержден");

            //Если работаем с распакованной строкой
            //обнуляем коллекцию и снова подставляем сюда отсканированный
            //иначе будет показывать что не хватает сроков
            if (line.IsNotValidUnpacked)
            {
                // For an unpacked remainder the shared SgtinActions and the line's lookup entry
                // are reset to hold only this action, so the counts do not show missing expiry
                // dates.
                SgtinActions.Clear();
                SgtinActions.Add(sgtinAction);
                lookup[line.Id].Clear();
                lookup[line.Id].Add(sgtinAction);
            }

            // After a duplicate was resolved, each other line that carried the code loses its own
            // action from lookup, which leaves the code only on the chosen line.
            if (sgtinActions.Count > 1)
            {
                var allRelatedLine = Lines
                    .Where(x => x.Id != line.Id && sgtinActions.Any(i => x.Id == i.DocLineId)).ToList();

                allRelatedLine.Each(x =>
                {
                    var action = sgtinActions.FirstOrDefault(s => s.DocLineId == x.Id);
                    lookup[x.Id].Remove(action);
                });
            }

            // Confirmation comes only after every check has passed. The action then becomes
            // current, and UpdateCounts refreshes the line's counts.
            sgtinAction.Confirm();
            CurrentSgtin.Value = sgtinAction;

            UpdateCounts(line);
        }
    }
}
