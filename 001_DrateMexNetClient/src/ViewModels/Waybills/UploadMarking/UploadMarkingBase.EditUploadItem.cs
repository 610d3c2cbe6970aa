/*
 * Reacts to a change of the selected upload item. It remembers the item, loads its details,
 * selects the first detail and clears the ticket, then for a non-New item with a request or
 * refusal id it fetches that document asynchronously through the connection for the item's
 * address. The result comes back on the UI scheduler paired with the item it was requested for,
 * and _ticketRequestItem decides whether it is still current. GetTicketInProgress.Level is raised
 * before the fetch and lowered when it yields or fails.
 */
using System;
using System.Linq;
using System.Net;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Config;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.HonestSign.Json;
using DrateMex.Net.Client.Models.HonestSign.Xml;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Inventory;
using Caliburn.Micro;
using Common.NHibernate;
using Common.Tools;
using GraphQL;
using GraphQL.Client.Http;
using Ionic.Zip;
using log4net;
using Newtonsoft.Json;
using NHibernate.Linq;
using ReactiveUI;
using Document = DrateMex.Net.Client.Models.HonestSign.Xml.Document;

namespace DrateMex.Net.Client.ViewModels.Waybills.UploadMarking;

public partial class UploadMarkingBase : ViewAware
{
	/// <summary>
	/// Holds the latest selected item, so a reply that arrives after the selection has moved on is
	/// dropped.
	/// </summary>
	private UploadItem _ticketRequestItem;

	void EditUploadItemChanged(UploadItem item)
	{
		_ticketRequestItem = item;
		Details.Load(item?.Details ?? Array.Empty<UploadDetail>());
		CurrentDetail.Value = item?.Details.FirstOrDefault();

		Ticket.Value = null;
		if (item == null)
			return;

		GetTicketInProgress.Level++;
		Observable.StartAsync<(UploadItem document, Document response, IHsClient connect)>(async () => {
				try {
					// The request id takes precedence, and the refused id is used only when no
					// request id exists.
					var id = item.RequestId ?? item.RefusedId;
					var connect = Parent.GetConnect(item.Address);
					if (id == null || item.Status == SgtinActionStatus.New)
						return (item, null, null);
					var response = await connect?.GetDocument<Document>(id.Value, true, HsLogLevel.None, _cancellationToken);
					return (item, response, connect);
				}
				catch (HsHttpException e) when (e.WebEventCode == HttpStatusCode.NotFound && item.Status == SgtinActionStatus.Sent) {
				}
				catch (Exception e) {
					Log?.Error($"Ошибка при получении состояния документа {item.RequestId}", e);
				}
				return (item, null, null);
			}, Parent.UiScheduler)
			.ObserveOn(Parent.UiScheduler)
			.Do(_ => GetTicketInProgress.Level--, _ => GetTicketInProgress.Level--)
			.Subscribe(x => {
				var item1 = x.document;
				// Reference check: if another item was selected meanwhile, this result is ignored.
				if (item1 != _ticketRequestItem)
					return;
				var document = x.response;
				var connect = x.connect;
				if (document == null) {
					Ticket.Value = item1.Status == SgtinActionStatus.Sent
						? new RawViewModel("Документ был успешно отправлен в \"Честный знак\" и ожидает обработки.")
						: null;
				}
				else {
					Ticket.Value = document?.Body.CreateViewModel(connect);
				}
			});
	}
}
