/*
 * Builds the display data for a movement notification the same way _441_MoveUnregisteredOrder
 * does, with a receiver added. Load turns order lines into pack rows and fetches item details for
 * the item lines, attaching each line's Cost and Vat. It then resolves the sender and receiver
 * names. The constructor only stores the document, and Load fills the rest.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.HonestSign.Json;
using DrateMex.Net.Client.Models.HonestSign.Xml;
using DrateMex.Net.Client.ViewModels;
using Common.Tools;
using _601_MoveOrderNotificationDoc = DrateMex.Net.Client.Models.HonestSign.Xml._601_MoveOrderNotification;
using OrderDetailDoc = DrateMex.Net.Client.Models.HonestSign.Xml.OrderDetail;
using SsccDetailItemDoc = DrateMex.Net.Client.Models.HonestSign.Xml.SsccDetailItem;

namespace DrateMex.Net.Client.ViewModels.HonestSign
{

    public class _601_MoveOrderNotification : BaseDocumentView
    {
        public NotifyValue<_601_MoveOrderNotificationDoc> Doc { get; set; } = new NotifyValue<_601_MoveOrderNotificationDoc>();
        public NotifyValue<string> Sender { get; set; } = new NotifyValue<string>();
        public NotifyValue<string> Receiver { get; set; } = new NotifyValue<string>();
        public _601_MoveOrderNotification(
            IHsClient connect,
            BaseDocument doc
        ) : base(connect)
        {
            // The as cast yields null for a document of another type, and Load then returns at its
            // HasValue check.
            Doc.Value = doc as _601_MoveOrderNotificationDoc;
        }
        
        /// <summary>
        /// Unlike the properties above, this and PackDetails have no initializer here; the base
        /// constructor's InitFields creates them.
        /// </summary>
        public NotifyValue<IList<JsonSgtin>> Sgtins { get; set; }
        public NotifyValue<IList<SsccDetailItemDoc>> PackDetails { get; set; }

        public override async Task Load()
        {
            if (!Doc.HasValue)
                return;

            // A null Orders or Items becomes an empty array, and PackDetails and Sgtins are then
            // left untouched.
            var actions = Doc.Value.Orders?.Items ?? new OrderDetailDoc[] { };
            if (actions.Any()) {
                var packs = actions
                    .Where(x => x.SsccDetail != null)
                    .Select(x => x.SsccDetail)
                    .ToList();
                PackDetails.Value = packs.SelectMany(x => {
                        // A pack without Items contributes one blank row carrying just its Sscc,
                        // while a pack with two items contributes two rows tagged with that Sscc.
                        var items = x.Items ?? new SsccDetailItemDoc[] { new SsccDetailItemDoc()};
                        items.Each(i => i.Sscc = x.Sscc);
                        return items;
                    })
                    .ToList();
                
                var sgtinActions = actions
                    .Where(x => x.SgtinId != null)
                    .ToList();

                // The request is made even when no line carries a SgtinId, in which case it
                // receives an empty array.
                var sgtins = await client.GetSgtins(sgtinActions.Select(x => x.SgtinId).ToArray());

                sgtins.Each(x => {
                    // Lines are looked up by SgtinId, and the first match supplies Cost and Vat. A
                    // fetched item with no matching line gets nulls.
                    var action = sgtinActions.FirstOrDefault(i => i.SgtinId == x.Id);
                    x.Cost = action?.Cost;
                    x.Vat = action?.Vat;
                });
                Sgtins.Value = sgtins;

            }
            Sender.Value = string.IsNullOrEmpty(Doc.Value.SubjectId) ? null : await GetSubject(Doc.Value.SubjectId);
            // Receiver is resolved only after Sender's lookup completes, and either one stays null
            // when its id is empty.
            Receiver.Value = string.IsNullOrEmpty(Doc.Value.ReceiverId) ? null : await GetSubject(Doc.Value.ReceiverId);

        }
    }
}
