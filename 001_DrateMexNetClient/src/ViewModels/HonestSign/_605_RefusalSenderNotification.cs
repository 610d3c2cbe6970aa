using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.HonestSign.Json;
using DrateMex.Net.Client.Models.HonestSign.Xml;
using _605 = DrateMex.Net.Client.Models.HonestSign.Xml._605_RefusalSenderNotification;

namespace DrateMex.Net.Client.ViewModels.HonestSign
{
	/// <summary>
	/// Incoming notice that the sender recalled a shipment: the codes with their registry data, both parties
	/// and the reason.
	/// </summary>
	public class _605_RefusalSenderNotification : BaseDocumentView
	{
		public NotifyValue<_605> Doc { get; set; } = new NotifyValue<_605>();
		public NotifyValue<IList<OrderDetail>> OrderDetails { get; set; } = new NotifyValue<IList<OrderDetail>>();
		public NotifyValue<string> Sender { get; set; } = new NotifyValue<string>();
		public NotifyValue<string> Receiver { get; set; } = new NotifyValue<string>();

		public _605_RefusalSenderNotification(IHsClient connect, BaseDocument doc) : base(connect)
		{
			Doc.Value = doc as _605;
		}

		public override async Task Load()
		{
			if (!Doc.HasValue)
				return;

			OrderDetails.Value = await LoadOrderDetails(client, Doc.Value.Orders);
			Sender.Value = string.IsNullOrEmpty(Doc.Value.SubjectId) ? null : await GetSubject(Doc.Value.SubjectId);
			Receiver.Value = string.IsNullOrEmpty(Doc.Value.ReceiverId) ? null : await GetSubject(Doc.Value.ReceiverId);
		}

		/// <summary>
		/// Rows for the codes of a notice: every code of each box (one request per box) and the single codes,
		/// described by the registry; codes the registry does not return are not shown.
		/// </summary>
		public static async Task<IList<OrderDetail>> LoadOrderDetails(IHsClient client, OrderDetails orders)
		{
			var sgtins = new List<JsonSgtin>();
			var items = orders?.Items ?? new SsccOrSgtin[0];
			foreach (var sscc in items.OfType<SsccValue>().Select(x => x.Value).Distinct())
				sgtins.AddRange(await client.GetSscc(sscc));
			var codes = items.OfType<SgtinValue>().Select(x => x.Value).Distinct().ToArray();
			if (codes.Any())
				sgtins.AddRange(await client.GetSgtins(codes));
			return sgtins.Select(sgtin => new OrderDetail {
				Sgtin = sgtin.Id,
				Trademark = sgtin.Trademark,
				Name = sgtin.Name,
				Form = sgtin.Form,
				Dosage = sgtin.Dosage,
				RegisterDate = sgtin.RegisterDate,
				RegisterNumber = sgtin.RegisterNumber,
				RegisterOwner = sgtin.RegisterOwner
			}).ToList();
		}
	}
}
