/*
 * Shows a received _701_Accept document: the constructor casts the incoming document and starts
 * three independent asynchronous loads at once, for the order contents, the sender and the
 * receiver. Each load runs off the UI thread and moves onto the UI scheduler before it sets any
 * NotifyValue, and the three results can arrive in any order.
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
using Common.Tools;

namespace DrateMex.Net.Client.ViewModels.HonestSign
{
	public class _701_Accept : BaseDocumentView
	{
		public NotifyValue<Models.HonestSign.Xml._701_Accept> Doc
		{ get; set; } = new NotifyValue<Models.HonestSign.Xml._701_Accept>();

		public NotifyValue<IList<OrderDetail>> OrderDetails
		{ get; set; } = new NotifyValue<IList<OrderDetail>>();

		public NotifyValue<string> Sender
		{ get; set; } = new NotifyValue<string>();

		public NotifyValue<string> Receiver
		{ get; set; } = new NotifyValue<string>();

		public NotifyValue<bool> IsLoading
		{get; set;} = new NotifyValue<bool>();

		public _701_Accept(IHsClient connect, BaseDocument doc) : base(connect)
		{
			// A document of any other type leaves Doc holding null, so the loads below find no
			// codes or ids.
			Doc.Value = doc as Models.HonestSign.Xml._701_Accept;

			IsLoading.Value = true;
			Observable.StartAsync(async () => {
				var list = new List<JsonSgtin>();
				// SSCC codes are not looked up remotely; each distinct one becomes a JsonSgtin
				// that carries only that code.
				var sscc = Doc.Value?.Orders?.Items?.Where(x => x is SsccValue).Select(x => x.Value).Distinct().ToArray();
				sscc.Each(x =>
				{
					var item = new JsonSgtin {
						Sscc = x
					};
					list.Add(item);
				});

				var sgtins = Doc.Value?.Orders?.Items?.Where(x => x is SgtinValue).Select(x => x.Value).Distinct().ToArray();
				// The client is called only when there is at least one SGTIN code, and only with
				// distinct ones, e.g. items A, A, B send A and B.
				if (sgtins?.Any() == true) {
					list.AddRange(await client.GetSgtins(sgtins));
				}
				return list;
			})
			.ObserveOn(Env.Current.UiScheduler)
			.Do(_ => IsLoading.Value = false, _ => IsLoading.Value = false)
			.Subscribe(x => {
				// IsLoading has already been cleared, on success or on error; each row shows the
				// SGTIN id, or the SSCC code for rows built from package codes.
				OrderDetails.Value = x.Select(sgtin => new OrderDetail {
					Sgtin = sgtin.Id ?? sgtin.Sscc,
					Trademark = sgtin.Trademark,
					Name = sgtin.Name,
					Form = sgtin.Form,
					Dosage = sgtin.Dosage,
					RegisterDate = sgtin.RegisterDate,
					RegisterNumber = sgtin.RegisterNumber,
					RegisterOwner = sgtin.RegisterOwner
				}).ToList();
			});

			Observable.StartAsync(async () => {
				// A missing document or subject id yields a null sender without a call to
				// GetSubject.
				if (Doc.Value == null || string.IsNullOrEmpty(Doc.Value.SubjectId))
					return null;
				return await GetSubject(Doc.Value.SubjectId);
			})
			.ObserveOn(Env.Current.UiScheduler)
			.Subscribe(x => {
				Sender.Value = x;
				NotifyOfPropertyChange(nameof(Sender));
			});

			Observable.StartAsync(async () => {
				if (Doc.Value == null || string.IsNullOrEmpty(Doc.Value.CounterPartyId))
					return null;
				return await GetSubject(Doc.Value.CounterPartyId);
			})
			.ObserveOn(Env.Current.UiScheduler)
			.Subscribe(x => {
				Receiver.Value = x;
				NotifyOfPropertyChange(nameof(Receiver));
			});
		}
	}
}
