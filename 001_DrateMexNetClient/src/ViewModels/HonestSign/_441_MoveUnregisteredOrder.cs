/*
 * Builds the display data for a document: Load splits its order lines into pack rows and item
 * rows. It fetches details for the item lines from the client, copies each line's Cost and Vat
 * onto the matching fetched item, and then resolves the sender's name. The constructor only stores
 * the document, so Load must run afterwards to fill the other values.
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
using _441_MoveUnregisteredOrderDoc = DrateMex.Net.Client.Models.HonestSign.Xml._441_MoveUnregisteredOrder;
using OrderDetailDoc = DrateMex.Net.Client.Models.HonestSign.Xml.OrderDetail;
using SsccDetailItemDoc = DrateMex.Net.Client.Models.HonestSign.Xml.SsccDetailItem;

namespace DrateMex.Net.Client.ViewModels.HonestSign
{
    public class _441_MoveUnregisteredOrder : BaseDocumentView
    {
        public NotifyValue<_441_MoveUnregisteredOrderDoc> Doc { get; set; } = new NotifyValue<_441_MoveUnregisteredOrderDoc>();
        public NotifyValue<IList<JsonSgtin>> Sgtins { get; set; } = new NotifyValue<IList<JsonSgtin>>();
        public NotifyValue<IList<SsccDetailItemDoc>> PackDetails { get; set; } = new NotifyValue<IList<SsccDetailItemDoc>>();
        public NotifyValue<string> Sender { get; set; } = new NotifyValue<string>();
        public _441_MoveUnregisteredOrder(
            IHsClient connect,
            BaseDocument doc
        ) : base(connect)
        {
            // The as cast stores null when the document is of another type; Load checks HasValue
            // before touching it.
            Doc.Value = doc as _441_MoveUnregisteredOrderDoc;
        }

        public override async Task Load()
        {
            if (!Doc.HasValue)
                return;

            // When Orders or its Items is null the list is empty, and PackDetails and Sgtins keep
            // whatever they held before.
            var actions = Doc.Value.Orders?.Items ?? Array.Empty<OrderDetailDoc>();
            if (actions.Any()) {
                var packs = actions
                    .Where(x => x.SsccDetail != null)
                    .Select(x => x.SsccDetail)
                    .ToList();
                PackDetails.Value = packs.SelectMany(x => {
                    // A pack with no Items still yields one blank row, so its Sscc is shown. For
                    // example, pack A with null Items gives one row, and pack B with three items
                    // gives three rows, each tagged with its own pack's Sscc.
                    var items = x.Items ?? new SsccDetailItemDoc[] {new SsccDetailItemDoc()};
                    items.Each(i => i.Sscc = x.Sscc);
                    return items;
                })
                .ToList();
                
                var sgtinActions = actions
                    .Where(x => x.SgtinId != null)
                    .ToList();

                var sgtins = await client.GetSgtins(sgtinActions.Select(x => x.SgtinId).ToArray());

                sgtins.Each(x => {
                    // Fetched items are matched to lines by SgtinId. With duplicate ids the first
                    // line wins, and an item with no matching line gets null Cost and Vat.
                    var action = sgtinActions.FirstOrDefault(i => i.SgtinId == x.Id);
                    x.Cost = action?.Cost;
                    x.Vat = action?.Vat;
                });
                Sgtins.Value = sgtins;
            }

            // An empty SubjectId gives a null Sender without calling GetSubject.
            Sender.Value = string.IsNullOrEmpty(Doc.Value.SubjectId) ? null : await GetSubject(Doc.Value.SubjectId);
        }
    }
}
