/*
 * View models for four kinds of parsed documents, each holding one document passed in as
 * BaseDocument and cast to its own type in the constructor. Load reads the document's order items,
 * fetches item records through the client when needed, and publishes rows through NotifyValue
 * properties. It then resolves sender and receiver names with GetSubject. Load returns at once
 * when Doc has no value, leaving every property unset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.HonestSign.Json;
using DrateMex.Net.Client.Models.HonestSign.Xml;
using Common.Tools;
using _415 = DrateMex.Net.Client.Models.HonestSign.Xml._415_MoveOrder;
using _416 = DrateMex.Net.Client.Models.HonestSign.Xml._416_RecipientReceived;
using _417 = DrateMex.Net.Client.Models.HonestSign.Xml._417_MoveDefective;
using _431 = DrateMex.Net.Client.Models.HonestSign.Xml._431_MovePlace;

namespace DrateMex.Net.Client.ViewModels.HonestSign
{
    /// <summary>
    /// Shows a move order as pack rows and priced item rows.
    /// </summary>
    public class _415_MoveOrder : BaseDocumentView
    {
        public NotifyValue<_415> Doc { get; set; } = new NotifyValue<_415>();
        public NotifyValue<IList<JsonSgtin>> Sgtins { get; set; } = new NotifyValue<IList<JsonSgtin>>();
        public NotifyValue<IList<SsccDetailItem>> PackDetails { get; set; } = new NotifyValue<IList<SsccDetailItem>>();
        public NotifyValue<string> Sender { get; set; } = new NotifyValue<string>();
        public NotifyValue<string> Receiver { get; set; } = new NotifyValue<string>();

        public _415_MoveOrder(IHsClient connect, BaseDocument doc) : base(connect)
        {
            // `as` gives null rather than throwing when doc is another document type.
            Doc.Value = doc as _415;
        }

        public override async Task Load()
        {
            if (!Doc.HasValue)
                return;

            // When Orders or its items are null or empty, PackDetails and Sgtins stay unset, but
            // sender and receiver are still resolved below.
            var items = Doc.Value.Orders?.Items;
            if (items != null && items.Any()) {
                var packs = items.Where(x => x.SsccDetail != null).Select(x => x.SsccDetail)
                    .ToList();
                PackDetails.Value = packs.SelectMany(x => {
                    // A pack with no Items still yields one blank row that carries only its Sscc,
                    // so every pack is listed. For example, packs with 2 items and with null items
                    // give 3 rows.
                    var packItems = x.Items ?? new[] {new SsccDetailItem()};
                    // Stamps the parent Sscc onto the item objects themselves, so each flattened
                    // row knows its pack.
                    packItems.Each(i => i.Sscc = x.Sscc);
                    return packItems;
                }).ToList();

                var sgtinActions = items.Where(x => x.SgtinId != null).ToList();
                var ids = sgtinActions.Select(x => x.SgtinId).ToArray();
                // The request is made even when no item has an SgtinId.
                var sgtins = await client.GetSgtins(ids);
                sgtins.Each(x => {
                    // Matches fetched records to order items by id; for duplicate ids the first
                    // item's Cost and Vat win, and a record with no match gets null for both.
                    var action = sgtinActions.FirstOrDefault(i => i.SgtinId == x.Id);
                    x.Cost = action?.Cost;
                    x.Vat = action?.Vat;
                });
                Sgtins.Value = sgtins;
            }

            // A null or empty id skips the lookup and leaves the name null.
            Sender.Value = string.IsNullOrEmpty(Doc.Value.SubjectId)
                ? null
                : await GetSubject(Doc.Value.SubjectId);
            Receiver.Value = string.IsNullOrEmpty(Doc.Value.ReceiverId)
                ? null
                : await GetSubject(Doc.Value.ReceiverId);
        }
    }

    /// <summary>
    /// Shows a receipt as pack rows plus order items enriched with fetched records.
    /// </summary>
    public class _416_RecipientReceived : BaseDocumentView
    {
        public NotifyValue<_416> Doc { get; set; } = new NotifyValue<_416>();
        public NotifyValue<List<Models.HonestSign.Xml.OrderDetail>> OrderDetails { get; set; } = new NotifyValue<List<Models.HonestSign.Xml.OrderDetail>>();
        public NotifyValue<IList<SsccDetailItem>> PackDetails { get; set; } = new NotifyValue<IList<SsccDetailItem>>();
        public NotifyValue<string> Sender { get; set; } = new NotifyValue<string>();
        public NotifyValue<string> Receiver { get; set; } = new NotifyValue<string>();

        public _416_RecipientReceived(IHsClient connect, BaseDocument doc) : base(connect)
        {
            Doc.Value = doc as _416;
        }

        public override async Task Load()
        {
            if (!Doc.HasValue)
                return;

            var items = Doc.Value.Orders?.Items;
            if (items != null && items.Any()) {
                var packs = items.Where(x => x.SsccDetail != null).Select(x => x.SsccDetail)
                    .ToList();
                PackDetails.Value = packs.SelectMany(x => {
                    var packItems = x.Items ?? new[] {new SsccDetailItem()};
                    packItems.Each(i => i.Sscc = x.Sscc);
                    return packItems;
                }).ToList();
                var sgtinActions = items.Where(x => x.SgtinId != null).ToList();
                // Skips the request when no item has an SgtinId; OrderDetails then becomes an
                // empty list.
                if (sgtinActions.Any()) {
                    var ids = sgtinActions.Select(x => x.SgtinId).ToArray();
                    var sgtins = await client.GetSgtins(ids);
                    sgtinActions.Each(x => {
                        // Attaches the fetched record to each order item; an item whose id came
                        // back with no record gets null.
                        x.Sgtin = sgtins.FirstOrDefault(s => s.Id == x.SgtinId);
                    });
                }
                // Only items with an SgtinId are listed here; pack-only items appear only in
                // PackDetails.
                OrderDetails.Value = sgtinActions;
            }

            Sender.Value = string.IsNullOrEmpty(Doc.Value.SubjectId)
                ? null
                : await GetSubject(Doc.Value.SubjectId);
            // Receiver is resolved from ShipperId in this document type.
            Receiver.Value = string.IsNullOrEmpty(Doc.Value.ShipperId)
                ? null
                : await GetSubject(Doc.Value.ShipperId);
        }
    }

    /// <summary>
    /// Shows a defective-goods move; its items come straight from the document with no client
    /// lookup.
    /// </summary>
    public class _417_MoveDefective : BaseDocumentView
    {
        public NotifyValue<_417> Doc { get; set; } = new NotifyValue<_417>();
        public NotifyValue<string> Sender { get; set; } = new NotifyValue<string>();
        public NotifyValue<string> Receiver { get; set; } = new NotifyValue<string>();
        public NotifyValue<SgtinSsccDetail> Items { get; set; } = new NotifyValue<SgtinSsccDetail>();

        public _417_MoveDefective(IHsClient connect, BaseDocument doc) : base(connect)
        {
            Doc.Value = doc as _417;
        }

        public override async Task Load()
        {
            if (!Doc.HasValue)
                return;

            Items.Value = Doc.Value.SgtinSscc;

            Sender.Value = string.IsNullOrEmpty(Doc.Value.SubjectId)
                ? null
                : await GetSubject(Doc.Value.SubjectId);
            Receiver.Value = string.IsNullOrEmpty(Doc.Value.ReceiverId)
                ? null
                : await GetSubject(Doc.Value.ReceiverId);
        }
    }

    /// <summary>
    /// Builds rows for a place move from pack contents and individually listed codes.
    /// </summary>
    public class _431_MovePlace : BaseDocumentView
    {
        public NotifyValue<_431> Doc { get; set; } = new NotifyValue<_431>();
        public NotifyValue<IList<OrderDetail>> OrderDetails { get; set; } = new NotifyValue<IList<OrderDetail>>();
        public NotifyValue<OrderDetail> CurrentOrderDetails { get; set; } = new NotifyValue<OrderDetail>();
        public NotifyValue<string> Sender { get; set; } = new NotifyValue<string>();
        public NotifyValue<string> Receiver { get; set; } = new NotifyValue<string>();

        public _431_MovePlace(IHsClient connect, BaseDocument doc) : base(connect)
        {
            Doc.Value = doc as _431;
        }

        public override async Task Load()
        {
            if (!Doc.HasValue)
                return;

            var items = Doc.Value.Orders?.Items;
            if (items != null && items.Any()) {
                var sgtins = new List<JsonSgtin>();
                // Distinct so each pack code is fetched once.
                var ssccs = Doc.Value?.Orders?
                    .Items?
                    .Where(x => x is SsccValue)
                    .Select(x => x.Value)
                    .Distinct()
                    .ToArray();
                if (ssccs != null) {
                    foreach (var sscc in ssccs) {
                        // Each pack is fetched and awaited in turn, so N distinct packs mean N
                        // sequential requests.
                        var packSgtins = await client.GetSscc(sscc);
                        sgtins.AddRange(packSgtins);
                    }
                }
                // Codes listed on their own are fetched together in one batch request.
                var sgtinCodes = Doc.Value?.Orders?
                    .Items?
                    .Where(x => x is SgtinValue)
                    .Select(x => x.Value)
                    .Distinct()
                    .ToArray();
                if (sgtinCodes != null && sgtinCodes.Any()) {
                    var codeSgtins = await client.GetSgtins(sgtinCodes);
                    sgtins.AddRange(codeSgtins);
                }

                // Rows keep fetch order, pack contents first, then individual codes. Nothing
                // removes duplicates across the two sources, so a code listed alone that is also
                // inside a listed pack gives two rows.
                OrderDetails.Value = sgtins.Select(sgtin =>
                    new OrderDetail {
                        Sgtin = sgtin.Id,
                        Trademark = sgtin.Trademark,
                        Name = sgtin.Name,
                        Form = sgtin.Form,
                        Dosage = sgtin.Dosage,
                        RegisterDate = sgtin.RegisterDate,
                        RegisterNumber = sgtin.RegisterNumber,
                        RegisterOwner = sgtin.RegisterOwner
                    }
                ).ToList();
            }

            Sender.Value = string.IsNullOrEmpty(Doc.Value.SubjectId)
                ? null
                : await GetSubject(Doc.Value.SubjectId);
            Receiver.Value = string.IsNullOrEmpty(Doc.Value.ReceiverId)
                ? null
                : await GetSubject(Doc.Value.ReceiverId);
        }
    }
}
