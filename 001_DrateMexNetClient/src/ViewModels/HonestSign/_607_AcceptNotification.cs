/*
 * Shows an incoming notice that the receiver accepted the codes. The constructor keeps the
 * document only when it is a _607, and Load then fills the code rows and the names of both parties
 * from the marking system, using the connection passed to the base.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.HonestSign.Xml;
using _607 = DrateMex.Net.Client.Models.HonestSign.Xml._607_AcceptNotification;

namespace DrateMex.Net.Client.ViewModels.HonestSign
{
	/// <summary>
	/// Incoming notice that the receiver accepted the codes sent to it.
	/// </summary>
	public class _607_AcceptNotification : BaseDocumentView
	{
		public NotifyValue<_607> Doc { get; set; } = new NotifyValue<_607>();
		public NotifyValue<IList<OrderDetail>> OrderDetails { get; set; } = new NotifyValue<IList<OrderDetail>>();
		public NotifyValue<string> Sender { get; set; } = new NotifyValue<string>();
		public NotifyValue<string> Receiver { get; set; } = new NotifyValue<string>();

		public _607_AcceptNotification(IHsClient connect, BaseDocument doc) : base(connect)
		{
			Doc.Value = doc as _607;
		}

		public override async Task Load()
		{
			// A document of another type leaves Doc empty, so no request is made and nothing is
			// shown.
			if (!Doc.HasValue)
				return;

			OrderDetails.Value = await _605_RefusalSenderNotification.LoadOrderDetails(client, Doc.Value.Orders);
			Sender.Value = string.IsNullOrEmpty(Doc.Value.SubjectId) ? null : await GetSubject(Doc.Value.SubjectId);
			// Here the receiver is the counterparty of the notice. An empty id gives no name
			// instead of a request.
			Receiver.Value = string.IsNullOrEmpty(Doc.Value.CounterPartyId) ? null : await GetSubject(Doc.Value.CounterPartyId);
		}
	}
}
