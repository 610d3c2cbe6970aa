/*
 * Prepares a withdrawal document for display entirely from its constructor, with no Load override.
 * Two independent asynchronous jobs start there: one expands the document's pack and item codes
 * into fetched item records and maps them to OrderDetails rows, and the other resolves the sender.
 * Both deliver their results on the UI scheduler, and IsLoading brackets only the first job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using DrateMex.Net.Client.Config;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.HonestSign.Json;
using DrateMex.Net.Client.Models.HonestSign.Xml;
using Caliburn.Micro;
using Common.Tools;
using _552_WithdrawalDoc = DrateMex.Net.Client.Models.HonestSign.Xml._552_Withdrawal;

namespace DrateMex.Net.Client.ViewModels.HonestSign
{
    public class _552_Withdrawal : BaseDocumentView
    {
        public NotifyValue<_552_WithdrawalDoc> Doc { get; set; } = new NotifyValue<_552_WithdrawalDoc>();
        public NotifyValue<IList<OrderDetail>> OrderDetails { get; set; } = new NotifyValue<IList<OrderDetail>>();
        public NotifyValue<OrderDetail> CurrentOrderDetails { get; set; } = new NotifyValue<OrderDetail>();
        public NotifyValue<string> Sender { get; set; } = new NotifyValue<string>();
        public NotifyValue<bool> IsLoading { get; set; } = new NotifyValue<bool>();

        public _552_Withdrawal(
            IHsClient connect,
            BaseDocument doc
        ) : base(connect)
        {
            Doc.Value = doc as _552_WithdrawalDoc;
            // Set before the fetch starts and cleared in the Do callbacks on both success and
            // failure, so the indicator does not stay on after an error.
            IsLoading.Value = true;
            Observable.StartAsync(async () => {
                var result = new List<JsonSgtin>();  
                
                 // Order items are split by their runtime type, and Distinct drops repeated codes.
                 // For example, items [Sscc P1, Sgtin S1, Sscc P1] cause one GetSscc(P1) call and
                 // one GetSgtins([S1]) call.
                 var sscc = Doc.Value?.Orders?.Items?.Where(x => x is SsccValue).Select(x => x.Value).Distinct().ToArray();
                 foreach (var x in sscc ?? new string[0]) {
                     // Packs are fetched one at a time in order, each awaited before the next, and
                     // their contents are appended to the shared result.
                     var packs = await client.GetSscc(x);
                     result.AddRange(packs);
                 }

                var sgtins = Doc.Value?.Orders?.Items?.Where(x => x is SgtinValue).Select(x => x.Value).Distinct().ToArray();
                // With no orders, sgtins is null here and the request is skipped.
                if (sgtins != null && sgtins.Any()) {
                    var sgtinPacks = await client.GetSgtins(sgtins);
                    // Standalone items come after the pack contents in the result, and an item
                    // found in both sources is not removed from either.
                    result.AddRange(sgtinPacks);
                }

                return result;
            })
                .ObserveOn(Env.Current.UiScheduler)
                .Do(_ => {
                    // Do runs before the Subscribe handler, so IsLoading turns false just before
                    // OrderDetails is assigned.
                    IsLoading.Value = false;
                }, _ => {
                    IsLoading.Value = false;
                })
                .Subscribe(x => {
                  // Each fetched record becomes one row: its Id goes into Sgtin, and only the
                  // listed name and registration fields are copied.
                  OrderDetails.Value = x
                      .Select(sgtin => new OrderDetail {
                          Sgtin = sgtin.Id,
                          Trademark = sgtin.Trademark,
                          Name = sgtin.Name,
                          Form = sgtin.Form,
                          Dosage = sgtin.Dosage,
                          RegisterDate = sgtin.RegisterDate,
                          RegisterNumber = sgtin.RegisterNumber,
                          RegisterOwner = sgtin.RegisterOwner
                      })
                      .ToList();
                });
            
            Observable.StartAsync(
                    async () => {
                        // Returns null without a request when the document is missing or has no
                        // SubjectId, which leaves Sender null.
                        if (Doc.Value == null || string.IsNullOrEmpty(Doc.Value.SubjectId))
                            return null;
                        var SubjectDto = await GetSubject(Doc.Value.SubjectId);
                        return SubjectDto;
                    })
                .ObserveOn(Env.Current.UiScheduler)
                .Subscribe(x => {
                    Sender.Value = x;
                    NotifyOfPropertyChange(nameof(Sender));
                });
        }
    }
}
