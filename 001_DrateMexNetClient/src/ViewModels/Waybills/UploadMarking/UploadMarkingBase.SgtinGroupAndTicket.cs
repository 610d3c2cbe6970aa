using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.HonestSign.Xml;
using DrateMex.Net.Client.Models.Inventory;
using Caliburn.Micro;
using Common.Tools;
using Document = DrateMex.Net.Client.Models.HonestSign.Xml.Document;

namespace DrateMex.Net.Client.ViewModels.Waybills.UploadMarking
{
	public partial class UploadMarkingBase : ViewAware
	{
		/// <summary>
		/// The tab's actions of one document grouped by the request that sent them (the 702 request first), one
		/// group per future UploadItem; actions never sent share the Guid.Empty key. With forwardWaybill only the
		/// actions of a forward acceptance (matched to an incoming 601) are taken.
		/// </summary>
		async Task<Dictionary<Guid, SgtinAction[]>> UploadSgtinGroup(ISessionAsync sessionAsync, BaseDoc doc,
			DateTime begin, DateTime end, bool forwardWaybill)
		{
			var actions = await SelectUpload(sessionAsync, begin, end)
				.Where(x => x.DocId == doc.Id && !x.Hidden)
				.ToList();
			return actions
				.Where(x => !forwardWaybill || x.IsForwardWaybill)
				.Where(x => x.Status != SgtinActionStatus.Ignored)
				.GroupBy(x => (x.Request702Id ?? x.RequestId).GetValueOrDefault())
				.ToDictionary(x => x.Key, x => x.ToArray());
		}

		/// <summary>
		/// Reads the receipt of the request that sent the item and applies it: the stored MarkingDocument gets the
		/// result; the item's sent actions become Received (a waybill's 416, which still waits for the supplier's
		/// answer) or Processed when accepted, and Error when rejected. A partial result rejects only the codes named
		/// in its errors. No receipt yet (still being processed) changes nothing.
		/// </summary>
		protected async Task ProcessTicket(IHsClient connect, UploadItem item, List<SgtinAction> sgtinActions)
		{
			var requestId = item.Request702Id ?? item.RequestId;
			if (connect == null || requestId == null)
				return;
			var ticket = await connect.GetDocument<Document>(requestId.Value, true, HsLogLevel.None, _cancellationToken);
			if (ticket?.Body is not _200_Result result)
				return;

			var rejected = result.Errors?.Select(x => x.ObjectId).Where(x => !string.IsNullOrEmpty(x)).ToArray()
				?? new string[0];
			var actions = sgtinActions
				.Where(x => (x.Request702Id ?? x.RequestId) == requestId && x.Status == SgtinActionStatus.Sent)
				.ToList();
			foreach (var action in actions) {
				var isRejected = result.OperationResult == OperationResult.Rejected
					|| result.OperationResult == OperationResult.Partial && rejected.Contains(action.IsSscc ? action.Sscc : action.Sgtin);
				if (isRejected)
					action.Status = SgtinActionStatus.Error;
				else if (result.OperationResult == OperationResult.Accepted || result.OperationResult == OperationResult.Partial) {
					if (action.TypeDoc == InventoryDocType.Waybill && !action.IsForwardWaybill && action.Request702Id == null)
						action.Status = SgtinActionStatus.Received;
					else
						action.Confirm(requestId.Value);
				}
			}

			await using (var sessionAsync = await Parent.Env.SessionAsync(_cancellationToken)) {
				var markingDocument = (await sessionAsync.Query<MarkingDocument>().Where(x => x.Id == requestId.Value)
					.FetchMany(x => x.Sgtins).ToList()).FirstOrDefault();
				if (markingDocument != null) {
					markingDocument.UpdateByProcessingTicket(result);
					await markingDocument.Save(sessionAsync);
				}
				foreach (var action in actions)
					await action.Update(sessionAsync);
				await sessionAsync.Commit();
			}
		}
	}
}
