/*
 * Sends GraphQL mutations through a shared client to match unpacked sgtin codes against waybill
 * lines, and to set a waybill line's GTIN while matching given sgtins to it. Match results come
 * back grouped by GTIN or by EAN13. Each group is turned into text by ToLog and written to the log
 * as a warning, sorted by its key. Any failure inside either request is rethrown as
 * EndUserException with a message for the user.
 */
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using Common.Tools;
using GraphQL;
using log4net;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DrateMex.Net.Client.Config.NHibernate;

namespace DrateMex.Net.Client.ViewModels.Waybills.UploadMarking
{
    public class MatchSgtinsByWaybillGtinOrEAN
    {
        public string EAN13 {get; set;}
        public string Gtin { get; set; }
        public SgtinAction[] SgtinActions { get; set; }
        public WaybillLine[] WaybillLines { get; set; }
        public bool WasMatching { get; set; }

        /// <summary>
        /// Labels the group by Gtin when it is non-empty and by EAN13 otherwise; SgtinActions and
        /// WaybillLines must not be null, since Select is called on them directly.
        /// </summary>
        public string ToLog()
        {
            var output = !string.IsNullOrEmpty(Gtin)
                ? "Gtin\t" + Gtin
                : "ШК\t" + EAN13;

            output = $"{output}\r\nКиз:\r\n\t{SgtinActions.Select(x => x.Sgtin).Implode("\n\t")}\r\nПозиции накладной:\r\n\t{WaybillLines.Select(x => new {x.Id, x.Product, x.Producer, x.Quantity}).Implode("\n\t")}\r\nСопоставлено: {WasMatching}";

            return output;
        }
    }

    public class MatchSgtinsByWaybill
    {
        public MatchSgtinsByWaybillGtinOrEAN[] Matches { get; set; }
        public string[] Logs { get; set; }
    }

    public class UploadMarkingService : IUploadMarkingService
    {
        /// <summary>
        /// The mutation result is read into this wrapper, with the match data in matchUnpackSgtins;
        /// the GTIN edit request reuses it and ignores what comes back.
        /// </summary>
        public class Response
        {
            public MatchSgtinsByWaybill matchUnpackSgtins { get; set; }
        }

        private GQLClient _gqlClient;
        private ILog _log;

        public UploadMarkingService(GQLClient client, ILog log)
        {
            _gqlClient = client;
            _log = log;
        }

        public async Task<MatchSgtinsByWaybill> MatchSsccSgtins(SgtinAction sscc, string[] sgtins, bool logging = false, CancellationToken token = default)
        {
            // This check runs before the try block, so a missing client surfaces as
            // ArgumentException rather than EndUserException.
            if (_gqlClient == null)
                throw new ArgumentException("Не инициализирован GQLServiceClient");

            try {
                var response = await _gqlClient.GraphQLMutation<Response>(new GraphQLRequest {
                    Query = GQLClient.GetQuery("MatchUnpackSgtins"),
                    Variables = new { ssccId = sscc.Id, sgtins, logging }
                }, token);

                // The null-conditionals give null lists when the result or its Matches is absent.
                // A match that has both Gtin and EAN13 set lands in both lists and is logged
                // twice.
                var byGtin = response.matchUnpackSgtins?.Matches?.Where(x => !string.IsNullOrEmpty(x.Gtin)).ToList();
                var byEan = response.matchUnpackSgtins?.Matches?.Where(x => !string.IsNullOrEmpty(x.EAN13)).ToList();

                if (byGtin != null && byGtin.Any())
                    _log?.Warn("Результат сопоставления распакованных Киз с накладной по Gtin\n"
                        + byGtin.OrderBy(x => x.Gtin).Select(x => x.ToLog()).Implode("\n"));

                if (byEan != null && byEan.Any())
                    _log?.Warn("Анализ сопоставления распакованных Киз с накладной по ШК\n"
                        + byEan.OrderBy(x => x.EAN13).Select(x => x.ToLog()).Implode("\n"));

                // Can be null when the response carries no match result.
                return response.matchUnpackSgtins;
            }
            catch (Exception e) {
                throw new EndUserException("Операция сопоставления распакованных Киз с накладной завершилась ошибкой", e);
            }
        }

        public async Task ChangeWaybillLineGtinAndMatch(WaybillLine line, string gtin, SgtinAction[] sgtins, CancellationToken token)
        {
            if (_gqlClient == null)
                throw new ArgumentException("Не инициализирован GQLServiceClient");

            try {
                // The sgtins array must not be null; only the Id of each action is sent, together
                // with the line Id and the new gtin.
                await _gqlClient.GraphQLMutation<Response>(new GraphQLRequest {
                    Query = GQLClient.GetQuery("EditWaybillGtinAndMatchSgtins"),
                    Variables = new {
                        input = new {
                            waybillLineId = line.Id,
                            gtin,
                            sgtinIds = sgtins.Select(x => x.Id).ToArray()
                        }
                    }
                }, token);
            }
            catch (Exception e) {
                throw new EndUserException("Операция редактирования GTIN у накладной завершилась ошибкой", e);
            }
        }
    }
}
