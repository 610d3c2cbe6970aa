/*
 * Shows a _702_Posting document whose data is fetched in Load rather than in the constructor: Load
 * looks up each order item's SGTIN through the client, copies each item's cost and VAT onto the
 * returned records, then resolves the sender through GetSubject.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.HonestSign.Json;
using DrateMex.Net.Client.Models.HonestSign.Xml;
using Common.Tools;

namespace DrateMex.Net.Client.ViewModels.HonestSign
{
	public class _702_Posting : BaseDocumentView
	{
		public NotifyValue<Models.HonestSign.Xml._702_Posting> Doc
		{ get; set; } = new NotifyValue<Models.HonestSign.Xml._702_Posting>();

		public NotifyValue<IList<JsonSgtin>> Sgtins
		{ get; set; } = new NotifyValue<IList<JsonSgtin>>();

		public NotifyValue<string> Sender
		{ get; set; } = new NotifyValue<string>();

		public _702_Posting(IHsClient connect, BaseDocument doc) : base(connect)
		{
			Doc.Value = doc as Models.HonestSign.Xml._702_Posting;
		}

		public override async Task Load()
		{
			if (!Doc.HasValue)
				return;

			var orderItems = Doc.Value.Orders?.Items;
			if (orderItems?.Any() == true) {
				var sgtinItems = orderItems.Select(x => x.SgtinId).ToArray();
				var sgtins = await client.GetSgtins(sgtinItems);
				sgtins.Each(x => {
					// Records are matched back to order items by SgtinId; the first match wins,
					// and a record with no match gets null cost and VAT.
					var orderDetail = orderItems.FirstOrDefault(i => i.SgtinId == x.Id);
					x.Cost = orderDetail?.Cost;
					x.Vat = orderDetail?.Vat;
				});
				// When the order has no items, Sgtins is left unset.
				Sgtins.Value = sgtins;
			}
			Sender.Value = string.IsNullOrEmpty(Doc.Value.SubjectId)
				? null
				: await GetSubject(Doc.Value.SubjectId);
		}
	}
}
