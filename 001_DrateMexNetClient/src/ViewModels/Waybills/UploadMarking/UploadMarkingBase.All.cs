/*
 * Collects pending marking-upload work for the requested document types by querying waybills,
 * rejections, returns, shipments and inventory documents together with their SgtinAction records
 * through NHibernate LINQ. Each type block follows the same pattern. It loads candidate documents,
 * then loads the actions tied to them. A document with no matching action becomes a whole-document
 * UploadItem, and a document with actions becomes UploadItems grouped by SSCC that carry those
 * actions. The blocks run in a fixed order and append to one shared list, so a waybill can come
 * out of more than one block when several types are requested. Most queries go through the passed
 * sessionAsync, while the address joins and one action query use the class's Session property.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers.HonestSign;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.HonestSign.Json;
using DrateMex.Net.Client.Models.HonestSign.Xml;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory;
using Caliburn.Micro;
using Common.Tools;
using NHibernate.Linq;
using static DrateMex.Net.Client.Models.Inventory.SgtinAction;
using Document = DrateMex.Net.Client.Models.HonestSign.Xml.Document;
using DocumentType = DrateMex.Net.Client.Models.HonestSign.Xml.DocumentType;

namespace DrateMex.Net.Client.ViewModels.Waybills.UploadMarking
{
	public partial class UploadMarkingBase : ViewAware
	{
		/// <summary>
		/// begin is inclusive and end exclusive on WriteTime, and a null bound leaves that side
		/// open. types must not be null, since each block calls Contains on it. Nothing is
		/// deduplicated across blocks, and a types list with none of the handled values returns an
		/// empty list.
		/// </summary>
		public async Task<List<UploadItem>> All(DateTime? begin, DateTime? end, uint[] addressIds, ISessionAsync sessionAsync,
			List<DocumentType> types)
		{
			var uploadItems = new List<UploadItem>();
			if (types.Contains(DocumentType.RECEIPT)) {
				// The query yields one row per waybill line, so a waybill with several lines
				// appears several times; the loop below takes each waybill once. Documents with no
				// address always pass. With addressIds null, only documents without an address
				// match here, unlike the waybill queries below, where null means every address.
				var сonsumptionDocuments = await sessionAsync.Query<WaybillLine>()
					.Fetch(l => l.Waybill)
					.ThenFetchMany(w => w.Lines)
					.ThenFetch(l => l.Catalog)
					.ThenFetch(l => l.Vendor)
					.ThenFetchMany(w => w.ProducerCostHistories)
					.Where(w => (w.Waybill.AddressId == null || (addressIds != null && addressIds.Contains(w.Waybill.AddressId.Value)))
					&& (begin == null || w.Waybill.WriteTime >= begin.Value) && (end == null || w.Waybill.WriteTime < end.Value))
					.ToListAsync();
				// Ids repeat once per line of a waybill, which the Contains in the next query
				// tolerates.
				var сonsumptionDocumentIds = сonsumptionDocuments.Select(l => l.Waybill.Id).ToArray();
				var sscc = await sessionAsync.Query<SgtinAction>()
					.Where(l => сonsumptionDocumentIds.Contains(l.DocId) && l.IsSscc && (l.Action == Remove || l.Action == Aggregation))
					.ToListAsync();
				// Only SSCC Remove or Aggregation actions move a waybill out of this
				// whole-document list and into the SSCC loop below, so it is not emitted both
				// ways.
				foreach (var item in сonsumptionDocuments.GroupBy(l => l.Waybill.Id).Select(g => g.First())) {
					if (sscc.Any(q => q.DocId == item.Waybill.Id)) {
						continue;
					}
					uploadItems.Add(new UploadItem(item));
				}
				// Each distinct SSCC becomes one item. The document comes from the group's first
				// action: for Reject and RejectClient it is the waybill's Rejection, otherwise the
				// waybill itself. All actions of the group travel with that one document, even
				// when they belong to different waybills.
				foreach (var s in sscc.GroupBy(l => l.Sscc)) {
					var docDetail = s.First(x => сonsumptionDocuments.Any(l => l.Waybill.Id == x.DocId));
					uploadItems.Add(new UploadItem(docDetail.TypeDoc == InventoryDocType.Reject || docDetail.TypeDoc == InventoryDocType.RejectClient ?
						(BaseDoc)сonsumptionDocuments.First(l => l.Waybill.Id == docDetail.DocId).Waybill.Rejection : сonsumptionDocuments.First(l => l.Waybill.Id == docDetail.DocId).Waybill, s.ToArray()));
				}
			}
			// This part serves rejection waybills: client rejects count for RECEIPT and supplier
			// rejects count for LOSS.
			if (types.Contains(DocumentType.RECEIPT) || types.Contains(DocumentType.LOSS)) {
				var wayBillsTemp = await sessionAsync.Query<Waybill>()
					.Fetch(w => w.Lines)
					.ThenFetch(l => l.Catalog)
					.ThenFetch(l => l.Vendor)
					.ThenFetchMany(w => w.ProducerCostHistories)
					.Where(w => !w.IsComplited && (addressIds == null || addressIds.Contains(w.Address.Id)))
					.ToListAsync();
				// The reject-type and date filters run in memory, after every incomplete waybill
				// for the addresses has been loaded.
				var wayBFitered = wayBillsTemp
					.Where(w => (w.IsClientReject && types.Contains(DocumentType.RECEIPT)) || (w.IsSupplierReject && types.Contains(DocumentType.LOSS)))
					.Where(w => (begin == null || w.WriteTime >= begin.Value) && (end == null || w.WriteTime < end.Value))
					.ToList();
				var wayIds = wayBFitered.Select(w => w.Id).ToList();
				// This query goes through AuthQuery with Session and has no IsSscc condition, so
				// any Remove or Aggregation action keeps the waybill out of the whole-document
				// list.
				var wayBSgtins = await sessionAsync.AuthQuery<SgtinAction>(Session)
					.Where(l => wayIds.Contains(l.DocId) && (l.Action == Remove || l.Action == Aggregation))
					.ToListAsync();
				foreach (var item in wayBFitered) {
					if (wayBSgtins.Any(q => q.DocId == item.Id)) {
						continue;
					}
					uploadItems.Add(new UploadItem(item));
				}
				// This half ignores the date range and the reject flags. It takes every sent,
				// unprocessed, non-inner Remove or Aggregation action whose DocId equals its
				// ShippingId.
				var wayBillSed = await sessionAsync.Query<SgtinAction>()
					.Where(l => !l.IsInnerMove && !l.IsSsccInner && l.Status == SgtinStatus.Sended && (l.Action == Remove || l.Action == Aggregation) && l.DocId == l.ShippingId && l.IsProcessed == false)
					.ToListAsync();
				// The join runs in memory: the address-filtered waybill query is enumerated and
				// matched to the actions by DocId, which drops actions whose waybill lies outside
				// the addresses.
				var wayBillSedWThisAddress = wayBillSed
					.Join(Session.Query<Waybill>().Where(w => addressIds == null || addressIds.Contains(w.Address.Id)), s => s.DocId, w => w.Id, (s, w) => new { w, s })
					.ToList();
				// These are the distinct ids of joined waybills with at least one SSCC action; a
				// waybill with only non-SSCC sent actions yields nothing here.
				var waybillSsccIds = wayBillSedWThisAddress.Where(r => r.s.IsSscc)
					.GroupBy(r => r.w.Id)
					.Select(g => g.First())
					.Select(r => r.w.Id)
					.ToArray();
				foreach (var wayBill in waybillSsccIds) {
					// This per-waybill query leaves out the IsProcessed and DocId == ShippingId
					// conditions, so it can return SSCC actions that the first query excluded.
					var sscc = await sessionAsync
						.Query<SgtinAction>()
						.Where(l => !l.IsInnerMove
							&& !l.IsSsccInner
							&& l.Status == SgtinStatus.Sended && (l.Action == Remove || l.Action == Aggregation)
							&& l.IsSscc && l.DocId == wayBill)
					.ToListAsync();
					var ssccIds = sscc.Select(l => l.Sscc).ToArray();
					// Merges in this waybill's address-filtered sent actions whose SSCC is not
					// already in the list.
					foreach (var item in wayBillSedWThisAddress) {
						if (item.w.Id == wayBill && !ssccIds.Contains(item.s.Sscc))
							sscc.Add(item.s);
					}
					var ssccIdsList_2 = sscc.Select(l => l.Sscc).ToArray();
					var allDataSgtinSscc = await sessionAsync
						.Query<SgtinAction>()
						.Where(l => l.IsSscc && !l.IsInnerMove
							&& !l.IsSsccInner && ssccIdsList_2.Contains(l.Sscc) && l.Action == Disaggregation)
						.ToListAsync();
					// An SSCC with any Disaggregation action is dropped completely. Example:
					// waybill W has sent actions on SSCC A and SSCC B, and B has a Disaggregation.
					// Only A's actions remain, so W yields one item for A.
					var updatedSscc = sscc.Where(r => !allDataSgtinSscc.Any(s => s.Sscc == r.Sscc)).ToList();
					// Every remaining action has DocId equal to the current waybill, so this loads
					// that one waybill.
					var waybillForSscc = await sessionAsync
						.Query<Waybill>()
						.Where(l => true && updatedSscc.Select(l => l.DocId).Contains(l.Id))
						.ToListAsync();
					foreach (var s in updatedSscc.GroupBy(l => l.Sscc)) {
						var docDetail = s.First();
						var firstWaybill = waybillForSscc.First(l => l.Id == docDetail.DocId);
						uploadItems.Add(new UploadItem(firstWaybill, s.ToArray()));
					}
				}
			}
			// Cancellation candidates are all Remove actions on Waybill-type documents that have
			// no SSCC, whatever their status or date.
			if (types.Contains(DocumentType.RECEIPT_CANCELLATION)) {
				var shippingSed = await sessionAsync
					.Query<SgtinAction>()
					.Where(l => l.Sscc == null && l.TypeDoc == DrateMex.Contract.InventoryDocType.Waybill && l.Action == Remove)
					.ToListAsync();
				var shippingSedWThisAddres = shippingSed
					.Join(Session.Query<Waybill>().Where(w => addressIds == null || addressIds.Contains(w.Address.Id)), s => s.DocId, w => w.Id, (s, w) => new { w, s })
					.ToList();
				var shippingSedWThisAddresGroup = shippingSedWThisAddres.GroupBy(l => l.w.Id).Select(l => l.First()).Select(l => l.w.Id).ToArray();

				foreach (var wayBill in shippingSedWThisAddresGroup) {
					var sscc = await sessionAsync
						.Query<SgtinAction>()
						.Where(l => l.Sscc == null && l.TypeDoc == DrateMex.Contract.InventoryDocType.Waybill && l.Action == Remove && l.DocId == wayBill)
					.ToListAsync();
					// In this block the identity is the SGTIN, not the SSCC.
					var ssccIds = sscc.Select(l => l.Sgtin).ToArray();
					foreach (var item in shippingSedWThisAddres) {
						if (item.w.Id == wayBill && !ssccIds.Contains(item.s.Sgtin))
							sscc.Add(item.s);
					}
					var ssccIdsList_2 = sscc.Select(l => l.Sgtin).ToArray();
					// Any action on the same SGTIN that is not Printed and has both IsInnerMove
					// and IsSsccInner false removes that SGTIN, and the Remove action itself
					// counts when it qualifies. An SGTIN survives only if each such action on it
					// is Printed.
					var allDataSgtinSscc = await sessionAsync
						.Query<SgtinAction>()
						.Where(l => !l.IsInnerMove
							&& !l.IsSsccInner && ssccIdsList_2.Contains(l.Sgtin) && l.Status != SgtinStatus.Printed)
						.ToListAsync();
					var updatedSscc = sscc.Where(r => !allDataSgtinSscc.Any(s => s.Sgtin == r.Sgtin)).ToList();
					var waybillForSscc = await sessionAsync
						.Query<Waybill>()
						.Where(l => updatedSscc.Select(l => l.DocId).Contains(l.Id))
						.ToListAsync();
					// Every action here has a null Sscc, so the grouping forms a single item per
					// waybill that holds all surviving actions.
					foreach (var s in updatedSscc.GroupBy(l => l.Sscc)) {
						var docDetail = s.First();
						var firstWaybill = waybillForSscc.First(l => l.Id == docDetail.DocId);
						uploadItems.Add(new UploadItem(firstWaybill, s.ToArray()));
					}
				}
			}
			if (types.Contains(DocumentType.RETURN_FROM_RETAIL) || types.Contains(DocumentType.RETURN_CANCELLATION)) {
				// Lines are projected to their documents and grouped by Id, so each return
				// document appears once.
				var returnDocuments = await sessionAsync.Query<ReturnLine>()
					.Fetch(l => l.Doc)
					.ThenFetch(l => l.Supplier)
					.ThenFetchMany(w => w.Lines)
					.ThenFetch(l => l.Catalog)
					.ThenFetch(l => l.Vendor)
					.Where(w => w.Doc.IsCreatedByUser && !w.Doc.Invisible && (w.Doc.AddressId == null || (addressIds != null && addressIds.Contains(w.Doc.AddressId.Value)))
					&& (begin == null || w.Doc.WriteTime >= begin.Value) && (end == null || w.Doc.WriteTime < end.Value))
					.Select(l => l.Doc)
					.GroupBy(l => l.Id)
					.Select(l => l.First())
					.ToListAsync();
				var returnIds = returnDocuments.Select(l => l.Id).ToArray();
				// RETURN_FROM_RETAIL selects Aggregation actions and RETURN_CANCELLATION selects
				// Removal. When both types are requested, both kinds are fetched.
				var returnActions = await sessionAsync.Query<SgtinAction>()
					.Where(l => returnIds.Contains(l.DocId) && l.IsSscc && ((types.Contains(DocumentType.RETURN_FROM_RETAIL) && l.Action == Aggregation) || (types.Contains(DocumentType.RETURN_CANCELLATION) && l.Action == Removal)))
					.ToListAsync();
				// Whole-document items are added only for RETURN_FROM_RETAIL. When both types are
				// requested, an action of either kind keeps the document out.
				if (types.Contains(DocumentType.RETURN_FROM_RETAIL)) {
					foreach (var item in returnDocuments) {
						if (returnActions.Any(q => q.DocId == item.Id)) {
							continue;
						}
						uploadItems.Add(new UploadItem(item));
					}
				}
				// Inside an SSCC group, the actions are split by DocId into one item per document
				// id. Each item gets the return document chosen from the group's first matching
				// action, plus the batch's own DocId and actions.
				foreach (var s in returnActions.GroupBy(l => l.Sscc)) {
					var docDetail = s.First(x => returnDocuments.Any(l => l.Id == x.DocId));
					var returnItem = returnDocuments.First(l => l.Id == docDetail.DocId);
					s.GroupBy(x => x.DocId).Select(x => new KeyValuePair<Guid, SgtinAction[]>(x.Key, x.ToArray())).
						ForEach(x => uploadItems.Add(new UploadItem(returnItem, x.Key, x.Value)));
				}
			}
			if (types.Contains(DocumentType.SHIPMENT)) {
				// Return-type shipments are excluded; apart from that, the document filter is the
				// same as in the returns block.
				var shippingDocuments = await sessionAsync.Query<ShippingLine>()
					.Fetch(l => l.Doc)
					.ThenFetch(l => l.Supplier)
					.ThenFetchMany(w => w.Lines)
					.ThenFetch(l => l.Catalog)
					.ThenFetch(l => l.Vendor)
					.Where(w => w.Doc.IsCreatedByUser && !w.Doc.Invisible && (w.Doc.AddressId == null || (addressIds != null && addressIds.Contains(w.Doc.AddressId.Value)))
					&& (begin == null || w.Doc.WriteTime >= begin.Value) && (end == null || w.Doc.WriteTime < end.Value)
					&& w.Doc.Type != ShippingType.Return)
					.Select(l => l.Doc)
					.GroupBy(l => l.Id)
					.Select(l => l.First())
					.ToListAsync();
				var shippingIds = shippingDocuments.Select(l => l.Id).ToArray();
				// There is no IsSscc condition, so any ShippingToClient Removal, with or without
				// an SSCC, moves the shipment into the grouped items.
				var shippingActions = await sessionAsync.Query<SgtinAction>()
					.Where(l => shippingIds.Contains(l.DocId) && l.TypeDoc == InventoryDocType.ShippingToClient && l.Action == Removal)
					.ToListAsync();
				foreach (var item in shippingDocuments) {
					if (shippingActions.Any(q => q.DocId == item.Id)) {
						continue;
					}
					uploadItems.Add(new UploadItem(item));
				}

				foreach (var s in shippingActions.GroupBy(l => l.Sscc)) {
					var docDetail = s.First(x => shippingDocuments.Any(l => l.Id == x.DocId));
					var shipping = shippingDocuments.First(l => l.Id == docDetail.DocId);
					s.GroupBy(x => x.DocId).Select(x => new KeyValuePair<Guid, SgtinAction[]>(x.Key, x.ToArray())).
						ForEach(x => uploadItems.Add(new UploadItem(shipping, x.Key, x.Value)));
				}
			}
			if (types.Contains(DocumentType.INVENTORY)) {
				var inventory2Docs = await sessionAsync.Query<InventoryLine2>()
					.Fetch(l => l.Doc)
					.ThenFetch(l => l.Supplier)
					.ThenFetchMany(w => w.Lines)
					.ThenFetch(l => l.Catalog)
					.ThenFetch(l => l.Vendor)
					.Where(w => w.Doc.IsCreatedByUser && !w.Doc.Invisible && (w.Doc.AddressId == null || (addressIds != null && addressIds.Contains(w.Doc.AddressId.Value)))
					&& (begin == null || w.Doc.WriteTime >= begin.Value) && (end == null || w.Doc.WriteTime < end.Value))
					.Select(l => l.Doc)
					.GroupBy(l => l.Id)
					.Select(l => l.First())
					.ToListAsync();
				var inventoryIds = inventory2Docs.Select(l => l.Id).ToArray();
				var inventoryActions = await sessionAsync.Query<SgtinAction>()
					.Where(l => inventoryIds.Contains(l.DocId) && l.IsSscc && l.Action == Reject)
					.ToListAsync();
				// A document with any SSCC Reject action is skipped here. The loop below turns
				// only three document types into items, so a document whose Reject actions all
				// have another TypeDoc yields no item at all.
				foreach (var item in inventory2Docs) {
					if (inventoryActions.Any(q => q.DocId == item.Id)) {
						continue;
					}
					uploadItems.Add(new UploadItem(item));
				}

				// Items are appended in this array's order: Displacement, then ReturnBetweenOrg,
				// then WriteOffBetweenZReports.
				foreach (var typeDoc in new[] { InventoryDocType.Displacement, InventoryDocType.ReturnBetweenOrg, InventoryDocType.WriteOffBetweenZReports }) {
					var docSgtins = inventoryActions.Where(l => l.TypeDoc == typeDoc).ToList();
					var sgtinGroups = docSgtins.GroupBy(l => l.Sscc);
					foreach (var sgtin in sgtinGroups) {
						var docSgtinDetail = sgtin.First(x => inventory2Docs.Any(l => l.Id == x.DocId));
						var inventory2Doc = inventory2Docs.First(l => l.Id == docSgtinDetail.DocId);
						// The per-DocId batch takes only that document's actions in this SSCC
						// group.
						sgtin.GroupBy(l => l.DocId)
							.Select(x => new KeyValuePair<Guid, SgtinAction[]>(x.Key, x.ToArray()))
							.ForEach(x => uploadItems.Add(new UploadItem(inventory2Doc, x.Key, x.Value)));
					}
				}
			}

			// The list keeps block order: receipts, rejection waybills, cancellations, returns,
			// shipments, then inventory.
			return uploadItems;
		}
    
    }
}
