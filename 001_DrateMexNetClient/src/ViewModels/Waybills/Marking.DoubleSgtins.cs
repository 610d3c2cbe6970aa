/*
 * Part of the Marking screen. Finds SGTIN actions in the current document that repeat the same
 * code without an SSCC, keeps one per code and removes the rest from the in-memory collections. It
 * then saves and hides them in one local session and sends the surviving codes with their ids to
 * the server through a GraphQL mutation. It also builds marking lines from the document's waybill
 * lines.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels.Inventory;
using System.Collections.Generic;
using DrateMex.Net.Client.Models;
using NHibernate.Linq;
using DrateMex.Net.Client.Models.Inventory;
using Common.Tools;
using NHibernate;
using GraphQL;

namespace DrateMex.Net.Client.ViewModels.Waybills
{
    public partial class Marking : SlimScreen, IBarcodeRawAware
    {
        /// <summary>
        /// Returns true only when local duplicates were removed; the server mutation is sent either
        /// way, with every remaining action.
        /// </summary>
        public async Task<bool> CheckDubleSgtinActionsAndDelete()
        {
            //одинаковые sgtins в документе
            var doubleSgtins = AllSgtins.Where(x => x.Sgtin != null && x.Sscc == null)
                .GroupBy(x => x.Sgtin)
                .Where(x => x.Count() > 1);

            var deletedsgtinActions = new List<SgtinAction>();
            if (doubleSgtins.Any())
            {
                foreach (var doubleSgtin in doubleSgtins)
                {
                    // Keeps the action with the highest Status; among equal statuses the earliest
                    // in AllSgtins wins, because OrderByDescending is stable. For statuses 0, 2, 2
                    // the first action with status 2 is kept.
                    var firstId = doubleSgtin.OrderByDescending(x => x.Status)
                        .Select(x => x.Id).First();
                    // Collects every other action in AllSgtins with this code, whatever its Sscc,
                    // for deletion.
                    var dublSgtins = AllSgtins.Where(x => x.Sgtin == doubleSgtin.Key && x.Id != firstId).ToList();
                    dublSgtins.Each(x => deletedsgtinActions.Add(x));
                }

                // Each removed action is added to the accumulated _deletedSgtinActions list and
                // taken out of SgtinActions and the per-line lookup.
                deletedsgtinActions.Each(deletedsgtinAction =>
                {
                    _deletedSgtinActions.Add(deletedsgtinAction);
                    SgtinActions.Remove(deletedsgtinAction);
                    lookup[deletedsgtinAction.DocLineId].Remove(deletedsgtinAction);
                    // Line count is confirmed SGTINs of that line minus this run's deletions on
                    // it. For example, 5 confirmed and 2 deleted gives 3.
                    Lines.First(x => x.Id == deletedsgtinAction.DocLineId).CountSgtins =
                        AllSgtins.Count(c => c.IsSgtin && c.Confirmed && c.DocLineId == deletedsgtinAction.DocLineId) -
                        deletedsgtinActions.Count(c => c.DocLineId == deletedsgtinAction.DocLineId);
                });

                // Saves the whole accumulated deleted list and all actions, then hides this run's
                // deletions; Flush writes them together.
                await Session(s =>
                {
                    _deletedSgtinActions.Each(x => x.Save(s));
                    AllSgtins.Each(x => x.Save(s));
                    deletedsgtinActions.Each(x => x.Hide(s));
                    s.Flush();
                });
            }

            // Drops this run's deleted ids so only survivors go to the server.
            var newAllSgtins = deletedsgtinActions.Any()
                ? AllSgtins.Where(x => !deletedsgtinActions.Select(a => a.Id).ToList().Contains(x.Id)).ToList()
                : AllSgtins;

            // sgtins and sgtinActionsIds are parallel lists: index i in both refers to the same
            // action.
            var sgtins = new List<string>();
            var sgtinActionsIds = new List<string>();
            foreach (var newAllSgtin in newAllSgtins)
            {
                sgtins.Add(newAllSgtin.Sgtin);
                sgtinActionsIds.Add(newAllSgtin.Id.ToString());
            }

            var sgtinActions = await Shell.GQLServiceClient.GraphQLMutation<ResponseSgtinActions>(new GraphQLRequest
            {
                Query = @"
mutation DeleteDublSgtinActionsInServer($docId: UUID!, $sgtins: [String]!, $id: [String]!){
  deleteDublSgtinActionsInServer(docId : $docId, sgtins: $sgtins, id: $id) {
    id
    sgtin
    address {
      id
      value
      enabled
      checkDailyOrdersSum
      maxDailyOrdersSum
    }
    docId
    docLineId
    typeDoc
    confirmed
    confirmId
    hidden
    reserveStatus
    modifyUserId
    syncToken
    requestId
    request702Id
    isForwardWaybill
    status
    sscc
    isSgtin
    isSscc
    version
    isSendToMarking
    gtin
    sgtinOrSscc
  }
}
",
                Variables = new
                {
                    docId = Doc.Id,
                    sgtins = sgtins,
                    id = sgtinActionsIds
                }
            });
            return deletedsgtinActions.Any();
        }

        /// <summary>
        /// Selects the current document's lines that have a Gtin and a KatMark other than 2,
        /// eager-loading waybill address and catalog name.
        /// </summary>
        MarkingLine[] QueryWaybillLines(IStatelessSession s)
        {
            var lines = s.Query<WaybillLine>()
                .Fetch(x => x.Waybill)
                .ThenFetch(x => x.Address)
                .Fetch(x => x.Catalog).ThenFetch(x => x.Name)
                .Where(x => x.Waybill.Id == Doc.Id && x.Gtin != null && x.KatMark != 2);
            // With a stock selected, only that stock's lines are kept.
            if (_stock != null) lines = lines.Where(x => x.Stock.Id == _stock.Id);
            // Vat is the tax inside the retail cost, cost times rate over 100 plus rate, with
            // nulls taken as 0. For cost 120 and rate 20 that is 20.00. Quantity is truncated to
            // int.
            return lines.OrderBy(x => x.Product).Select(x => new MarkingLine {
                Id = x.Id,
                Product = x.Product,
                Producer = x.Producer,
                SerialNumber = x.SerialNumber,
                Gtin = x.Gtin,
                EAN13 = x.EAN13,
                TypeDoc = TypeDoc,
                Document = x,
                Stock = x.Stock,
                Exp = x.Exp,
                Unit = x.Unit,
                Cost = x.RetailCost,
                Quantity = (int)x.Quantity,
                Multiplicy = x.Multiplicity,
                IsPosted = x.Waybill.Status == WaybillStatus.Closed,
                Vat = Math.Round((x.RetailCost ?? 0) * (x.Nds ?? 0) / (100 + (x.Nds ?? 0)), 2),
            }).ToArray();
        }
    }
}
