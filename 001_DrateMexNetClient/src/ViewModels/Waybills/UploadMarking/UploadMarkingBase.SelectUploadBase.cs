/*
 * Builds the list of marking upload items for a time window by starting from the SGTIN actions
 * that SelectUpload returns and resolving the documents they point to. Each block is gated by the
 * requested document types, with null meaning all of them. A block picks the distinct DocIds of
 * actions with one TypeDoc and loads the matching documents, with address and lines eagerly
 * fetched, limited by status, date and addressIds. It then clears line stocks that are unloaded
 * proxies and turns the key/value pairs from UploadSgtinGroup into UploadItem objects. The SSCC
 * and inventory blocks run their own SgtinAction queries instead. Ignored items are dropped and
 * the rest are sorted newest first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.HonestSign.Xml;
using DrateMex.Net.Client.Models.Inventory;
using Caliburn.Micro;
using Common.Tools;
using NHibernate;
using NHibernate.Linq;
using ReactiveUI;
using DocumentType = DrateMex.Net.Client.Models.HonestSign.Xml.DocumentType;

namespace DrateMex.Net.Client.ViewModels.Waybills.UploadMarking
{
    public partial class UploadMarkingBase : ViewAware
    {
        /// <summary>
        /// Passing null for types runs every block below. Otherwise only blocks whose DocumentType
        /// codes appear in the array run, and the same array can enable several blocks. addressIds
        /// limits every document query by address. For displacements this is the destination
        /// address, and for all the others it is the document's own Address.
        /// </summary>
        async Task<List<UploadItem>> SelectUploadBase(
            ISessionAsync sessionAsync, DateTime begin, DateTime end, uint[] addressIds,
            DocumentType[] types)
        {
            var uploadItems = new List<UploadItem>();
            // The action list is materialized once and shared by the waybill, displacement,
            // writeoff, return, shipping and inventory blocks. The SSCC block and the
            // per-inventory lookups query SgtinAction separately.
            var sgtinActions = await SelectUpload(sessionAsync, begin, end).ToList();
            // Codes 416 and 701 share the waybill path, and the mix requested decides which
            // forwarding direction is kept.
            if (types == null || types.Contains(DocumentType._416_RecipientReceived)
                || types.Contains(DocumentType._701_Accept)) {
                // Tri-state direction filter. With types {701} only, it becomes true and only
                // forward-waybill actions count. With {416} only, it becomes false. With both
                // codes, or with types null, it stays null and both directions pass.
                bool? isForwardWaybill = null;
                if (types != null && !types.Contains(DocumentType._416_RecipientReceived)
                    && types.Contains(DocumentType._701_Accept)) {
                    isForwardWaybill = true;
                } else if (types != null && types.Contains(DocumentType._416_RecipientReceived)
                    && !types.Contains(DocumentType._701_Accept)) {
                    isForwardWaybill = false;
                }
                // Ids of Warehouse-typed actions are treated as Waybill ids in the first query
                // below.
                var waybillIds = sgtinActions
                    .Where(x => (isForwardWaybill == null || x.IsForwardWaybill == isForwardWaybill))
                    .Where(x => x.TypeDoc == InventoryDocType.Warehouse)
                    .Select(x => x.DocId)
                    .Distinct()
                    .ToArray();
                // Ids of Return-typed actions are also looked up as Waybill ids in the second
                // query. The same Return ids feed the ReturnDoc block further down, without the
                // direction filter.
                var waybillIds702 = sgtinActions
                    .Where(x => (isForwardWaybill == null || x.IsForwardWaybill == isForwardWaybill))
                    .Where(x => x.TypeDoc == InventoryDocType.Return)
                    .Select(x => x.DocId)
                    .Distinct()
                    .ToArray();
                // The query is skipped when no ids qualify, so no empty IN list is sent.
                if (waybillIds.Length > 0) {
                    // The DocumentDate window is shifted back by about three hours and is
                    // exclusive at both ends. For begin 12:00:00 the lower bound is 08:59:59, and
                    // for end 18:00:00 the upper bound is 15:00:01. Ids present in waybillIds702
                    // are excluded here, so such a waybill is handled only by the forward block
                    // below.
                    var waybills = await sessionAsync.Query<Waybill>()
                        .Fetch(x => x.Address)
                        .Fetch(x => x.Supplier)
                        .FetchMany(x => x.Lines)
                        .ThenFetch(x => x.Stock)
                        .Where(x => x.Status == WaybillStatus.Closed
                            && x.DocumentDate > begin.AddSeconds(-10801)
                            && x.DocumentDate < end.AddSeconds(-10799)
                            && addressIds.Contains(x.Address.Id)
                            && waybillIds.Contains(x.Id)
                            && !waybillIds702.Contains(x.Id))
                        .ToList();
                    // The loop walks the action-derived ids rather than the query results. An id
                    // whose waybill failed the status, date or address filter finds no match and
                    // is skipped.
                    foreach (var id in waybillIds) {
                        var waybill = waybills.FirstOrDefault(x => x.Id == id);
                        if (waybill != null) {
                            foreach (var line in waybill.Lines) {
                                // A Stock that NHibernate has not initialized is replaced with
                                // null, so UploadSgtinGroup sees no stock on that line instead of
                                // an unloaded proxy. Only the in-memory entity changes here.
                                if (line.Stock != null && !NHibernateUtil.IsInitialized(line.Stock)) {
                                    line.Stock = null;
                                }
                            }

                            // These Warehouse-derived waybills are grouped with forwardWaybill
                            // false, while the Return-derived ones below use true.
                            var productCodes = await UploadSgtinGroup(sessionAsync, waybill,
                                begin, end, forwardWaybill: false);
                            productCodes.Each(x => uploadItems.Add(
                                new UploadItem(waybill, x.Key, x.Value)));
                        }
                    }
                }

                // Same load as above, but for ids taken from Return-typed actions, with no
                // exclusion list.
                if (waybillIds702.Length > 0) {
                    var waybills = await sessionAsync.Query<Waybill>()
                        .Fetch(x => x.Address)
                        .Fetch(x => x.Supplier)
                        .FetchMany(x => x.Lines)
                        .ThenFetch(x => x.Stock)
                        .Where(x => x.Status == WaybillStatus.Closed
                            && x.DocumentDate > begin.AddSeconds(-10801)
                            && x.DocumentDate < end.AddSeconds(-10799)
                            && addressIds.Contains(x.Address.Id)
                            && waybillIds702.Contains(x.Id))
                        .ToList();
                    foreach (var id in waybillIds702) {
                        var waybill = waybills.FirstOrDefault(x => x.Id == id);
                        if (waybill != null) {
                            foreach (var line in waybill.Lines) {
                                if (line.Stock != null && !NHibernateUtil.IsInitialized(line.Stock)) {
                                    line.Stock = null;
                                }
                            }
                            
                            // forwardWaybill true is the only difference from the first waybill
                            // block's handling.
                            var productCodes = await UploadSgtinGroup(sessionAsync, waybill,
                                begin, end, forwardWaybill: true);
                            productCodes.Each(x => uploadItems.Add(
                                new UploadItem(waybill, x.Key, x.Value)));
                        }
                    }
                }
            }

            // Displacements (431) ignore the direction filter and take all Displace-typed actions.
            if (types == null || types.Contains(DocumentType._431_MovePlace)) {
                var displacementIds = sgtinActions
                    .Where(x => x.TypeDoc == InventoryDocType.Displace)
                    .Select(x => x.DocId)
                    .Distinct()
                    .ToArray();
                // Both source and destination stocks are fetched through Lines. Only Received
                // documents whose CloseDate lies strictly between begin and end and whose
                // destination address is allowed qualify. Unlike waybills, no hour shift is
                // applied here.
                var displacements = await sessionAsync.Query<DisplacementDoc>()
                    .Fetch(x => x.Address)
                    .Fetch(x => x.DstAddress)
                    .FetchMany(x => x.Lines)
                    .ThenFetch(x => x.SrcStock)
                    .FetchMany(x => x.Lines)
                    .ThenFetch(x => x.DstStock)
                    .Where(x => x.Status == DisplacementDocStatus.Received
                        && x.CloseDate > begin
                        && x.CloseDate < end
                        && addressIds.Contains(x.DstAddress.Id)
                        && displacementIds.Contains(x.Id))
                    .ToList();
                foreach (var id in displacementIds) {
                    var displacement = displacements.FirstOrDefault(x => x.Id == id);
                    if (displacement != null) {
                        // Each displacement line carries the waybill line it came from, which
                        // links it to Stock rows.
                        var waybillLinestIds = displacement.Lines.Select(x => x.WaybillLineId).ToList();
                        // Despite its name, this holds the ids of Stock rows that do exist for
                        // those waybill lines. It is later used to test whether the line's
                        // DstStock is one of them.
                        var missing = await sessionAsync.Query<Stock>()
                            .Where(x => waybillLinestIds.Contains(x.WaybillLineId))
                            .Select(x => x.Id)
                            .ToList();
                        // DocLineIds are gathered from every action in the window, whatever its
                        // TypeDoc, and the list is rebuilt for each displacement.
                        var inStockIds = sgtinActions.Where(x => x.DocLineId != null)
                            .Select(x => x.DocLineId).ToList();
                        foreach (var displacementLine in displacement.Lines) {
                            // Only lines whose SrcStock is an unloaded proxy are rewritten. Lines
                            // with a loaded or null SrcStock are left as fetched.
                            if (displacementLine.SrcStock != null
                                && !NHibernateUtil.IsInitialized(displacementLine.SrcStock)) {
                                // A line with no action pointing at it loses both stocks, so it
                                // contributes nothing stock-based to the upload.
                                if (!inStockIds.Contains(displacementLine.Id)) {
                                    displacementLine.DstStock = null;
                                    displacementLine.SrcStock = null;
                                } else {
                                    // When the destination stock exists among the looked-up Stock
                                    // rows, SrcStock is replaced by DstStock.Clone() carrying
                                    // SrcStock's Id, so both sides expose the destination's data
                                    // under the source identity.
                                    if (missing.Contains(displacementLine.DstStock.Id)) {
                                        var dst = displacementLine.DstStock.Clone();
                                        dst.Id = displacementLine.SrcStock.Id;
                                        displacementLine.SrcStock = dst;
                                    } else {
                                        // Otherwise a Stock is built from the document, the line
                                        // and its first action. First() cannot throw here, because
                                        // the else branch is reached only when inStockIds, taken
                                        // from the same sgtinActions, holds this line's id.
                                        var stock = new Stock(displacement, displacementLine,
                                            sgtinActions.Where(x => x.DocLineId == displacementLine.Id).First());
                                        // The same new Stock instance serves as both destination
                                        // and source.
                                        displacementLine.DstStock = stock;
                                        displacementLine.SrcStock = stock;
                                    }
                                }
                            }
                        }
                        
                        var productCodes = await UploadSgtinGroup(sessionAsync, displacement,
                            begin, end, forwardWaybill: false);
                        productCodes.Each(x => uploadItems.Add(
                            new UploadItem(displacement, x.Key, x.Value)));
                    }
                }
            }

            // Withdrawal (552) selects writeoffs here and also enables the inventory block near
            // the end.
            if (types == null || types.Contains(DocumentType._552_Withdrawal)) {
                var writeoffIds = sgtinActions
                    .Where(x => x.TypeDoc == InventoryDocType.WriteOff)
                    .Select(x => x.DocId)
                    .Distinct()
                    .ToArray();
                // Only Closed writeoffs at allowed addresses with CloseDate strictly inside the
                // window qualify, and the Reason is fetched along with them.
                var writeoffs = await sessionAsync.Query<WriteoffDoc>()
                    .Fetch(x => x.Address)
                    .Fetch(x => x.Reason)
                    .FetchMany(x => x.Lines)
                    .ThenFetch(x => x.Stock)
                    .Where(x => addressIds.Contains(x.Address.Id)
                        && x.Status == DocStatus.Closed
                        && x.CloseDate > begin
                        && x.CloseDate < end
                        && writeoffIds.Contains(x.Id))
                    .ToList();
                foreach (var id in writeoffIds) {
                    var writeoff = writeoffs.FirstOrDefault(x => x.Id == id);
                    if (writeoff != null) {
                        foreach (var line in writeoff.Lines) {
                            if (line.Stock != null && !NHibernateUtil.IsInitialized(line.Stock)) {
                                line.Stock = null;
                            }
                        }
                        
                        var productCodes = await UploadSgtinGroup(sessionAsync, writeoff,
                            begin, end, forwardWaybill: false);
                        productCodes.Each(x => uploadItems.Add(
                            new UploadItem(writeoff, x.Key, x.Value)));
                    }
                }
            }

            // Codes 415, 417 and 391 all route to ReturnDoc, so any one of them enables this
            // block.
            if (types == null || types.Contains(DocumentType._415_MoveOrder)
                || types.Contains(DocumentType._417_MoveDefective)
                || types.Contains(DocumentType._391_ReturnToCirculation)) {
                // These are the same Return-typed ids used above as Waybill ids. Here they are
                // resolved against ReturnDoc and are not filtered by direction.
                var returnIds = sgtinActions
                    .Where(x => x.TypeDoc == InventoryDocType.Return)
                    .Select(x => x.DocId)
                    .Distinct()
                    .ToArray();
                // Closed return documents with CloseDate strictly inside the window and an allowed
                // address are loaded, with the supplier fetched as well.
                var returns = await sessionAsync.Query<ReturnDoc>()
                    .Fetch(x => x.Address)
                    .Fetch(x => x.Supplier)
                    .FetchMany(x => x.Lines)
                    .ThenFetch(x => x.Stock)
                    .Where(x => addressIds.Contains(x.Address.Id)
                        && x.Status == DocStatus.Closed
                        && x.CloseDate > begin
                        && x.CloseDate < end
                        && returnIds.Contains(x.Id))
                    .ToList();
                foreach (var id in returnIds) {
                    var returnItem = returns.FirstOrDefault(x => x.Id == id);
                    if (returnItem != null) {
                        foreach (var line in returnItem.Lines) {
                            if (line.Stock != null && !NHibernateUtil.IsInitialized(line.Stock)) {
                                line.Stock = null;
                            }
                        }
                        
                        var productCodes = await UploadSgtinGroup(sessionAsync, returnItem,
                            begin, end, forwardWaybill: false);
                        productCodes.Each(x => uploadItems.Add(
                            new UploadItem(returnItem, x.Key, x.Value)));
                    }
                }
            }

            // Shipping documents are enabled by 415 or 441. Code 415 therefore runs both the
            // return block and this block.
            if (types == null
                || types.Contains(DocumentType._415_MoveOrder)
                || types.Contains(DocumentType._441_MoveUnregisteredOrder)) {
                var shippingIds = sgtinActions
                    .Where(x => x.TypeDoc == InventoryDocType.Ship)
                    .Select(x => x.DocId)
                    .Distinct()
                    .ToArray();
                // The query is only composed here and is executed later, after the optional
                // recipient filter has been appended.
                var shippingQuery = sessionAsync.Query<ShippingDoc>()
                    .Fetch(x => x.Address)
                    .Fetch(x => x.ShipTo)
                    .Fetch(x => x.ShipToAddress)
                    .FetchMany(x => x.Lines)
                    .ThenFetch(x => x.Stock)
                    .Where(x => x.Status == DocStatus.Closed
                        && x.CloseDate > begin
                        && x.CloseDate < end
        && addressIds.Contains(x.Address.Id)
                        && shippingIds.Contains(x.Id));
                // With only 441 requested, shipments go to recipients whose WriteoffSgtin flag is
                // set. With only 415 requested, they go to recipients without it. Both codes, or
                // types null, apply no recipient filter.
                if (types != null && types.Contains(DocumentType._441_MoveUnregisteredOrder)
                    && !types.Contains(DocumentType._415_MoveOrder)) {
                    shippingQuery = shippingQuery.Where(x => x.ShipTo.WriteoffSgtin);
                } else if (types != null && types.Contains(DocumentType._415_MoveOrder)
                    && !types.Contains(DocumentType._441_MoveUnregisteredOrder)) {
                    shippingQuery = shippingQuery.Where(x => !x.ShipTo.WriteoffSgtin);
                }
                // Execution happens here, and shipping ids that the filters removed simply find no
                // match in the loop.
                var shippings = await shippingQuery.ToList();
                foreach (var id in shippingIds) {
                    var shipping = shippings.FirstOrDefault(x => x.Id == id);
                    if (shipping != null) {
                        foreach (var line in shipping.Lines) {
                            if (line.Stock != null && !NHibernateUtil.IsInitialized(line.Stock)) {
                                line.Stock = null;
                            }
                        }
                        
                        var productCodes = await UploadSgtinGroup(sessionAsync, shipping,
                            begin, end, forwardWaybill: false);
                        productCodes.Each(x => uploadItems.Add(
                            new UploadItem(shipping, x.Key, x.Value)));
                    }
                }
            }

            // SSCC unpacking (912) does not use sgtinActions. It requires confirmed actions with a
            // ConfirmId and no Sgtin, a supported status, and either IsCurrent set or a DateSend
            // in the half-open range [begin, end).
            if (types == null || types.Contains(DocumentType._912_SsccUnpack)) {
                var sscc = await sessionAsync.Query<SgtinAction>()
                    .Where(x => x.Confirmed
                        && x.ConfirmId != null
                        && x.Sgtin == null
                        && SupportSgtinActionStatus.Contains(x.Status)
                        && (IsCurrent.Value
                            || (x.DateSend.HasValue
                                && x.DateSend >= begin
                                && x.DateSend < end))
                        && x.TypeDoc == InventoryDocType.SsccUnpack)
                    .ToList();
                // The SSCC actions' DocIds are resolved as Waybill ids, using the same shifted
                // window and address filter as the other waybill queries.
                var waybillSsccIds = sscc
                    .Select(x => x.DocId)
                    .Distinct()
                    .ToArray();
                var waybills = await sessionAsync.Query<Waybill>()
                    .Fetch(x => x.Address)
                    .Fetch(x => x.Supplier)
                    .FetchMany(x => x.Lines)
                    .ThenFetch(x => x.Stock)
                    .Where(x => x.Status == WaybillStatus.Closed
                        && x.DocumentDate > begin.AddSeconds(-10801)
                        && x.DocumentDate < end.AddSeconds(-10799)
                        && addressIds.Contains(x.Address.Id)
                        && waybillSsccIds.Contains(x.Id))
                    .ToList();
                // One UploadItem is created per SSCC action rather than per document, and
                // UploadSgtinGroup is not called. Actions whose waybill was filtered out are
                // dropped.
                foreach (var item in sscc) {
                    var waybill = waybills.FirstOrDefault(x => x.Id == item.DocId);
                    if (waybill != null) {
                        uploadItems.Add(new UploadItem(waybill, item));
                    }
                }
            }

            // Inventory documents are uploaded under the same 552 code as writeoffs.
            if (types == null || types.Contains(DocumentType._552_Withdrawal)) {
                var inventoryIds = sgtinActions
                    .Where(x => x.TypeDoc == InventoryDocType.Inventory)
                    .Select(x => x.DocId)
                    .Distinct()
                    .ToArray();
                // Only Closed inventories at allowed addresses with CloseDate strictly inside the
                // window are loaded.
                var inventories = await sessionAsync.Query<Inventory2Doc>()
                    .Fetch(x => x.Address)
                    .FetchMany(x => x.Lines)
                    .ThenFetch(x => x.Stock)
                    .Where(x => x.Status == DocStatus.Closed
                        && x.CloseDate > begin
                        && x.CloseDate < end
                        && addressIds.Contains(x.Address.Id)
                        && inventoryIds.Contains(x.Id))
                    .ToList();
                foreach (var id in inventoryIds) {
                    var inventory2Doc = inventories.FirstOrDefault(x => x.Id == id);
                    if (inventory2Doc != null) {
                        foreach (var line in inventory2Doc.Lines) {
                            if (line.Stock != null && !NHibernateUtil.IsInitialized(line.Stock)) {
                                line.Stock = null;
                            }
                        }
                        // The action lookup for each inventory has no date limit. It takes every
                        // confirmed, non-Ignored action of type Inventory for this document.
                        var typeDoc = InventoryDocType.Inventory;
                        var docSgtins = await sessionAsync.Query<SgtinAction>()
                            .Where(x => x.Confirmed
                                && x.Status != SgtinActionStatus.Ignored
                                && x.DocId == inventory2Doc.Id
                                && x.TypeDoc == typeDoc)
                            .ToList();
                        // Only actions with no RequestId (null or Guid.Empty) and no ConfirmId are
                        // kept. GetValueOrDefault maps both null and Guid.Empty to Guid.Empty, so
                        // all of them fall into a single group, and each inventory yields at most
                        // one UploadItem.
                        var productCodes = docSgtins
                            .Where(x => !x.RequestId.HasValue || x.RequestId == Guid.Empty)
                            .Where(x => x.ConfirmId == null)
                            .GroupBy(x => x.RequestId.GetValueOrDefault())
                            .ToDictionary(x => x.Key,
                                x => x.ToArray());
                        productCodes.Each(x => uploadItems.Add(
                            new UploadItem(inventory2Doc, x.Key, x.Value)));
                    }
                }
            }
            // Ignored items from every block are removed at the end, and the rest are ordered by
            // DocumentDate descending across all document kinds.
            return uploadItems.Where(x => !x.Ignored).OrderByDescending(x => x.DocumentDate).ToList();
        }
    }
}
