/*
 * Builds marking-system XML documents from local records, uploads them through the IHsClient,
 * records each upload as a MarkingDocument and marks the source SgtinAction rows as sent.
 * SsccUnpackUpload and WriteoffByInventoryUpload both validate the sender identifier, build a 912
 * or 552 document, pass it to UploadDoc and then commit their session. UploadDoc saves into the
 * caller's session but does not commit. The remaining methods act on CurrentUpload: they open or
 * save a document or its ticket through Parent, or reset received waybill codes so a 702 scheme
 * type 3 can be formed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.HonestSign.Xml;
using Caliburn.Micro;
using Common.Tools;
using DynamicData.Binding;
using NHibernate;
using NHibernate.Linq;
using ReactiveUI;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.Config;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Models.HonestSign.Json;
using DrateMex.Net.Client.Models.Inventory;
using Common.NHibernate;
using log4net;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using DocumentType = DrateMex.Net.Client.Models.HonestSign.Xml.DocumentType;
using Document = DrateMex.Net.Client.Models.HonestSign.Xml.Document;

namespace DrateMex.Net.Client.ViewModels.Waybills.UploadMarking
{
    public partial class UploadMarkingBase : ViewAware
    {
        /// <summary>
        /// A public, mutable static array, so any change to its contents is seen by every instance.
        /// </summary>
        public static DocumentType[] OutcomeDocumentTypes = new[] {
            DocumentType._391_ReturnToCirculation,
            DocumentType._415_MoveOrder,
            DocumentType._417_MoveDefective,
            DocumentType._416_RecipientReceived,
            DocumentType._431_MovePlace,
            DocumentType._441_MoveUnregisteredOrder,
            DocumentType._552_Withdrawal,
            DocumentType._701_Accept,
            DocumentType._912_SsccUnpack
        };

        /// <summary>
        /// Sends one 912 unpack document per address, covering every SSCC grouped under that
        /// address. Each SSCC is checked against the waybill on the server before anything is
        /// uploaded.
        /// </summary>
        public async Task SsccUnpackUpload(IHsClient connect, Waybill waybill, SgtinAction[] ssccItems)
        {
            var ssccItemsGroupByAddress = ssccItems.GroupBy(x => x.Address.Id);
            // A single session serves all address groups and is committed after each group's
            // upload. If a later group throws, the groups already uploaded stay committed.
            await using var session = await Parent.Env.SessionAsync();
            foreach (var ssccItemsOnAddress in ssccItemsGroupByAddress)
            {
                // The group key is an address id, so a missing address is a hard error rather than
                // an end-user message.
                var receiver = Parent._allAddresses.FirstOrDefault(x => x.Id == ssccItemsOnAddress.Key);
                if (receiver == null) {
                    throw new Exception($"Адрес '{ssccItemsOnAddress.Key}' не найден");
                }
                var senderId = receiver?.HonestSignId;
                if (string.IsNullOrEmpty(senderId))
                {
                    throw new EndUserException("Для адреса '" + receiver.NameExt +
                                               "' не указан идентификатор в системе Честный знак, заполните его в ЛК.");
                }
                // This is overwritten for each SSCC, so it ends up holding the code count of the
                // last SSCC in the group. That value is what gets stored on the MarkingDocument.
                int? ssccSgtinsCount = null;
                foreach (var sscc in ssccItemsOnAddress)
                {
                    var ssccSgtins = await connect.GetSscc(sscc.Sscc);
                    ssccSgtinsCount = ssccSgtins.Count();
                    // The flag is set before matching, so it stays set even when one of the checks
                    // below throws.
                    _isSyncRequiredAfterUpload = true;
                    var match = await Parent.Service.MatchSsccSgtins(sscc, ssccSgtins.Select(x => x.Id).ToArray(), Parent.Config.HonestSignLogUnpackSscc, _cancellationToken);
                    if (Parent.Config.HonestSignLogUnpackSscc)
                    {
                        Log.Warn("Результат распаковки на сервере");
                        match.Logs.Each(x => Log.Warn(x));
                    }

                    // Server matches are split by key: those with a GTIN and those with an EAN-13
                    // barcode. One match may fall into both lists.
                    var matchByGtins = match.Matches.Where(x => !string.IsNullOrEmpty(x.Gtin)).ToList();
                    var matchByEANs = match.Matches.Where(x => !string.IsNullOrEmpty(x.EAN13)).ToList();

                    // This is a GTIN match the server could not complete although the waybill has
                    // lines for it. It usually means the waybill lacks enough quantity.
                    var matchByGTINWithError = matchByGtins.Where(x => !x.WasMatching && x.WaybillLines.Any()).FirstOrDefault();

                    // This is false only when every EAN match maps to exactly one waybill line
                    // whose Quantity equals its code count. Example: one EAN match with a line of
                    // quantity 10 and 10 codes gives false, so a GTIN error is tolerated because
                    // the EAN path below can resolve it. A line of quantity 8 gives true.
                    var isTrinityMatching = !matchByEANs.Any() || matchByEANs.Any(x => x.WaybillLines.Length > 1 || !x.WaybillLines.Any() || x.WaybillLines.First().Quantity != x.SgtinActions.Count());
                    // The GTIN shortage only aborts when the EAN matches cannot cover it.
                    if (matchByGTINWithError != null && isTrinityMatching)
                    {
                        throw new EndUserException($"Распаковка SSCC невозможна, поскольку в накладной нет достаточного количества товара с GTIN '{matchByGTINWithError.Gtin}' для КИЗ в количестве {matchByGTINWithError.SgtinActions.Length} шт. из распакованного SSCC.");
                    }

                    // A barcode pointing at several waybill lines is ambiguous, so no line can be
                    // chosen for rewriting its GTIN.
                    if (matchByEANs.Any(x => x.WaybillLines.Length > 1))
                    {
                        throw new EndUserException(@"Сперва отсканируйте КИЗ отдельных упаковок и после попробуйте еще раз.
Если Вы это уже сделали, и осталось только распаковать SSCC, то Распаковка SSCC невозможна, поскольку в накладной нет GTIN, на которые ссылаются КИЗ из распакованного SSCC.
Обратитесь к поставщику за предоставлением накладной с корректными GTIN для распаковываемого из SSCC товара.
Если Вы приняли решение запросить корректную накладную у поставщика, распроведите эту накладную, пока это возможно (прошло не более 24 часов и не было движений товара), чтобы избежать задвоения остатков.");
                    }

                    // A barcode with no waybill line is recorded as a failure now. It is only
                    // raised after the loop, so every single-line match is still examined first.
                    var isUnpackImpossible = matchByEANs.Any(x => x.WaybillLines.Length == 0);

                    var matchByEANExists = matchByEANs.Where(x => x.WaybillLines.Length == 1).ToList();
                    foreach (var matchByEAN in matchByEANExists)
                    {
                        // The counts must be equal, because the whole waybill line will be
                        // reassigned to these codes.
                        if (matchByEAN.WaybillLines.First().Quantity != matchByEAN.SgtinActions.Count())
                        {
                            isUnpackImpossible = true;
                        }
                        else
                        {
                            var waybillLine = matchByEAN.WaybillLines.First();
                            var gtin = matchByEAN.SgtinActions.First().Gtin;
                            // The wait dialog is switched off while the modal question is shown
                            // and switched back on right after.
                            Parent.WaitDialog.Enabled = false;
                            var answer = Parent.Manager.Question(
                                $"При распаковке третичной упаковки обнаружены КИЗ в количестве {waybillLine.Quantity} шт., которые ссылаются на GTIN '{gtin}', " +
                                $"не соответствуют ни одному из Gtin в накладной (№{waybill.ProviderDocumentId} от {waybill.DocumentDate}). Однако в накладной есть товар, который соответствует этим КИЗ-ам по Штрих-Коду, а именно:\n" +
                                $"{waybillLine.Product} {waybillLine.Producer} в количестве: {waybillLine.Quantity} для него указан GTIN: '{waybillLine.Gtin}'.\n" +
                                "Если Вы уверены, что поставщик просто ошибся с GTIN, мы ОТРЕДАКТИРУЕМ накладную и пропишем для этой позиции GTIN, который соответствует товару из группы распакуемых КИЗ, - это позволит Вам оприходовать этот товар. Но только если вы уверены, что это ошибся поставщик.",
                                MessageBoxButton.OKCancel);
                            Parent.WaitDialog.Enabled = true;
                            if (answer == MessageBoxResult.OK)
                            {
                                // меняем Gtin у позиции и перезапускаем сопоставление КИЗов и ShipmentLines
                                await Parent.Service.ChangeWaybillLineGtinAndMatch(waybillLine, gtin, matchByEAN.SgtinActions, _cancellationToken);
                            }
                            else
                            {
                                // If the user refuses to rewrite the GTIN, the unpack cannot go
                                // ahead for this SSCC.
                                isUnpackImpossible = true;
                            }
                        }
                    }

                    // Any EAN match that had no line, had a quantity mismatch or was declined
                    // aborts the whole address group before its 912 document is uploaded.
                    if (isUnpackImpossible)
                    {
                        throw new EndUserException(
                            $@"Распаковка SSCC {waybill.ProviderDocumentId} от {waybill.DocumentDate} - Распаковка SSCC невозможна, поскольку Gtin КИЗов распаковываемого SSCC, не соответствует ни одному Gtin в накладной. " +
                            $@"Проверьте соответствие Gtin из SSCC и Gtin на упаковках, если данные соответствуют, Вы можете его отредактировать самостоятельно на формах Ассортимент товаров или Товарные запасы. Если данные не соответствуют - оформите Возврат поставщику.");
                    }
                }

                // One document lists every SSCC of the address group, and the address's own
                // identifier is the subject.
                var xmlDoc = new _912_SsccUnpack {
                    SubjectId = senderId,
                    OperationDate = SystemTime2.Now(),
                    Ssccs = ssccItemsOnAddress.Select(x => x.Sscc).ToArray(),
                };
                var result = await UploadDoc(connect, session, new Document(xmlDoc), waybill, ssccSgtinCount: ssccSgtinsCount);
                // Every SgtinAction in the group gets the same document id that the service
                // returned.
                ssccItemsOnAddress.Each(x => x.Sended(result.DocumentId));
                await session.Commit();
            }
        }

        /// <summary>
        /// Uploads a 552 withdrawal of type Writeoff for the given codes. The inventory's number
        /// and date become the document's number and date.
        /// </summary>
        public async Task WriteoffByInventoryUpload(IHsClient connect, Inventory2Doc inventory, SgtinAction[] sgtinActions)
        {
            await using (var session = await Parent.Env.SessionAsync())
            {
                // Without a subject identifier the service cannot attribute the document, so the
                // method stops before any upload.
                var senderId = inventory.Address.HonestSignId;
                if (string.IsNullOrEmpty(senderId))
                {
                    throw new EndUserException("Для адреса '" + inventory.AddressName + "' не указан идентификатор в системе Честный знак, заполните его в ЛК.");
                }
                var xmlDoc = new _552_Withdrawal()
                {
                    SubjectId = senderId,
                    WithdrawalType = WithdrawalType.Writeoff,
                    OperationDate = SystemTime2.Now(),
                    DocumentNumber = inventory.NumberDoc,
                    DocumentDate = inventory.Date,
                    Orders = new WithdrawalOrderDetail()
                    {
                        Items = sgtinActions.Select(x => new SgtinValue() { Value = x.Sgtin }).ToArray(),
                    }
                };
                // The document id from the service is written onto every action before the session
                // is committed.
                var result = await UploadDoc(connect, session, new Document(xmlDoc), inventory);
                sgtinActions.Each(x => x.Sended(result.DocumentId));
                await session.Commit();
            }
        }

        public virtual async Task Refresh()
        {
            await LoadUploads();
        }

        /// <summary>
        /// The document is uploaded first, so the service's document id becomes the Id of the local
        /// MarkingDocument record. The record starts as Sent and takes its date and number from the
        /// source document. The caller must commit the session. Neither caller here passes
        /// receiverId, so the receiver lookup is skipped for them.
        /// </summary>
        async Task<UploadResult> UploadDoc(IHsClient connect, ISessionAsync sessionAsync, Document xmlDoc, BaseDoc doc, string receiverId = null, int? ssccSgtinCount = null)
        {
            var result = await connect.UploadDoc(xmlDoc, HsLogLevel.Upload);
            var mDoc = new MarkingDocument() {
                Id = result.DocumentId,
                ReceiverId = receiverId,
                DocumentType = xmlDoc.Body.DocumentType,
                Date = doc.Date,
                Number = doc.NumberDoc,
                Processed = DocumentProcesses.Sent,
                SsccSgtinsCount = ssccSgtinCount,
            };
            mDoc.SetDocument(doc);
            // Sender id and sending date are only filled in when the body type exposes them
            // through IBaseDocumentInfo.
            if (xmlDoc.Body is IBaseDocumentInfo body)
            {
                mDoc.SenderId = body.SubjectId;
                mDoc.SendingDate = body.OperationDate;
            }
            if (!string.IsNullOrEmpty(mDoc.SenderId))
            {
                // An unknown subject is stored as a fixed "information not found" text instead of
                // null.
                mDoc.Sender = await connect.GetSubject(mDoc.SenderId) ?? "Информация не найдена в ИС Честный знак";
            }
            if (!string.IsNullOrEmpty(mDoc.ReceiverId))
            {
                mDoc.Receiver = await connect.GetSubject(mDoc.ReceiverId) ?? "Информация не найдена в ИС Честный знак";
            }
            await mDoc.Save(sessionAsync);
            return result;
        }

        public virtual async Task DocumentOpen()
        {
            if (!CanOpenDocOrTicket) return;
            // The request id takes priority. The refusal id is used only when there is no request
            // id.
            var docId = CurrentUpload.Value.RequestId ?? CurrentUpload.Value.RefusedId;
            // Nothing opens when there is no id or when the status is still the enum's zero value.
            if (docId == null || CurrentUpload.Value.Status == default(SgtinActionStatus)) return;
            await Parent.Open(docId.Value, CurrentUpload.Value.Address);
        }

        public virtual async Task DocumentSave()
        {
            if (!CanOpenDocOrTicket) return;
            var docId = CurrentUpload.Value.RequestId ?? CurrentUpload.Value.RefusedId;
            if (docId == null || CurrentUpload.Value.Status == default(SgtinActionStatus)) return;
            await Parent.Save(docId.Value, CurrentUpload.Value.Address);
        }

        public virtual async Task TicketOpen()
        {
            if (!CanOpenDocOrTicket) return;
            var docId = CurrentUpload.Value.RequestId ?? CurrentUpload.Value.RefusedId;
            if (docId == null || CurrentUpload.Value.Status == default(SgtinActionStatus)) return;
            // The trailing true makes Parent open the ticket instead of the document itself.
            await Parent.Open(docId.Value, CurrentUpload.Value.Address, true);
        }

        public virtual async Task TicketSave()
        {
            if (!CanOpenDocOrTicket) return;
            var docId = CurrentUpload.Value.RequestId ?? CurrentUpload.Value.RefusedId;
            if (docId == null || CurrentUpload.Value.Status == default(SgtinActionStatus)) return;
            // This is the same as DocumentSave, except that true selects the ticket.
            await Parent.Save(docId.Value, CurrentUpload.Value.Address, true);
        }

        public virtual void ShowErrorTypes()
        {
            var url = "http://docs.example/projects/doc/wiki/Маркировка#Ошибки-обработки-КИЗ";
            OpenLink(url);
        }
        public virtual void OpenLink(string url)
        {
            // UseShellExecute must be true for the operating system to open a URL through its
            // default handler. Otherwise Process.Start treats the string as an executable path.
            var psi = new ProcessStartInfo(url);
            psi.UseShellExecute = true;
            Process.Start(psi);
        }

        /// <summary>
        /// Only a waybill upload whose status is Received qualifies. All of its codes are put back
        /// into the Ready state so that a 702 scheme type 3 can be formed from them again.
        /// </summary>
        public virtual async Task Create702()
        {
            if (CurrentUpload.HasValue && CurrentUpload.Value.TypeDoc == InventoryDocType.Waybill && CurrentUpload.Value.Status == SgtinActionStatus.Received)
            {
                await using var session = await Parent.Env.SessionAsync();
                var sgtinActionIds = new List<Guid>();
                // Codes from all detail rows are collected into one id list, so they can be loaded
                // with a single query.
                var sgtinActionFromUploadDetail = CurrentUpload.Value.Details.Select(x => x.Sgtins).ToList();
                foreach (var item in sgtinActionFromUploadDetail)
                {
                    sgtinActionIds.AddRange(item.Select(x => x.Id));
                }
                var sgtinActions = await session.Query<SgtinAction>().Where(x => sgtinActionIds.Contains(x.Id)).ToList();
                sgtinActions.ForEach(sgtin => {
                    sgtin.Status = SgtinActionStatus.Ready;
                    // new DateTime(1, 1, 1) equals DateTime.MinValue, which clears the refusal
                    // date.
                    sgtin.DateRefused = new DateTime(1, 1, 1, 0, 0, 0);
                    // Clearing the earlier 702 request id and setting IsNew makes the codes count
                    // as fresh, unsent actions again.
                    sgtin.Request702Id = null;
                    sgtin.IsNew = true;
                    session.Save(sgtin);
                });
                await session.Commit();
                // The warning lists every reset code joined with ";". It is shown only after the
                // commit succeeds.
                Parent.Manager.Warning("Сформирована 702/3 схема с КИЗ: " + sgtinActions.Select(x => x.Sgtin).ToList().Implode(";"));
            }
            else
            {
                Parent.Manager.Warning($"702 схема типа 3 может быть сформирована только для документа \"Приходня накладная\" с состоянием \"Принят ИС Честный знак\"");
            }
        }
    }
}
