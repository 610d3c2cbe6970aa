/*
 * Shows an archive of HonestSign documents gathered from every client connection, keeping only
 * those whose sender or receiver matches a waybill's HonestSignId for the selected addresses.
 * Reload fills Items and the cached items field. A change to Items resolves sender and receiver
 * names, then selects the first document. Each selection loads the document view and, for outgoing
 * documents, its ticket view. SearchTerm filters the cached list in memory, while changes to the
 * type filter or any address selection trigger a throttled Reload.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Config;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.HonestSign.Json;
using Common.Tools;
using Document = DrateMex.Net.Client.Models.HonestSign.Json.Document;
using Address = DrateMex.Net.Client.Models.Address;
using DocumentType = DrateMex.Net.Client.Models.HonestSign.Json.DocumentType;
using Subject = DrateMex.Net.Client.Models.HonestSign.Subject;

namespace DrateMex.Net.Client.ViewModels.HonestSign
{
	public class Index : BaseViewModel
	{
		/// <summary>
		/// Unfiltered result of the last Reload; the search pipeline filters this list rather than
		/// Items, so an empty term restores every loaded document.
		/// </summary>
		private ObservableCollection<Document> items = new();

		public AsyncOperationIndicator IsLoading { get; } = new AsyncOperationIndicator();

		public Index()
		{
			DisplayName = "Архив документов ИС Честный знак";
			Addresses2.Value = new List<Selectable<Address>>();

			// IsLoading reports whether any operation is running; while busy, reload and upload
			// are disabled, and upload also needs a selected document.
			IsLoading.Subscribe(x => {
				CanReload.Value = !x;
				CanUpload.Value = !x && CurrentItem.HasValue;
			});

			End.Value = SystemTime2.Today();
			Begin.Value = End.Value.AddDays(-7);

			// Selects the first document at once; the name-resolving subscription below selects it
			// again after its lookups finish.
			Items.Subscribe(x => { CurrentItem.Value = x?.FirstOrDefault(); });

			CurrentItem.Subscribe(async x => {
				CanUpload.Value = CurrentItem.HasValue;
				if (x == null)
					return;

				IsLoading.Level++;
				try {
					// The body is loaded from the document's own connection and given the list
					// entry's Id before its view is built; without a body an empty base view is
					// shown.
					var indoc = await x.Connect.GetDocument<Models.HonestSign.Xml.Document>(x.Id);
					if (indoc?.Body != null) {
						indoc.Body.Id = x.Id;
						Document.Value = indoc.Body.CreateViewModel(x.Connect);
					}
					else {
						Document.Value = new BaseDocumentView(x.Connect);
					}

					// Only outgoing documents get a ticket, fetched by the same call with the flag
					// that TicketOpen and TicketSave also pass; otherwise the ticket view is
					// cleared.
					if (x is OutcomeDocument) {
						var doc = await x.Connect.GetDocument<Models.HonestSign.Xml.Document>(x.Id, true);
						Ticket.Value = doc?.Body?.CreateViewModel(x.Connect);
					}
					else {
						Ticket.Value = null;
					}
				}
				finally {
					IsLoading.Level--;
				}
			});

			Items.Subscribe(async x => {
				IsLoading.Level++;
				try {
					if (x == null)
						return;
					foreach (var item in x) {
						Subject info = null;
						if (item is IncomeDocument indoc)
							info = await item.Connect.GetSubject(indoc.SenderSysId);
						// A non-empty Sender is replaced only when a branch is found for it; the
						// subject looked up by SenderSysId for incoming documents is used only
						// when Sender is empty.
						if (!string.IsNullOrEmpty(item.Sender)) {
							var branch = await item.Connect.GetBranch(item.Sender);
							if (branch != null) {
								item.Sender = branch?.Name;
								item.SenderAddress = branch?.Address;
							}
						}
						else if (info != null) {
							item.Sender = info.Name;
							item.SenderAddress = info.Address;
						}

						if (!string.IsNullOrEmpty(item.Receiver)) {
							var client = await item.Connect.GetBranch(item.Receiver);
							if (client != null) {
								item.Receiver = client.Name;
								item.ReceiverAddress = client.Address;
							}
						}
					}

					CurrentItem.Value = x.FirstOrDefault();
				}
				finally {
					IsLoading.Level--;
				}
			});

			// Matches a case-insensitive substring of each document's ToString in the current
			// culture; a null or empty term yields all of items.
			SearchTerm
				.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.Select(x => {
					if (!string.IsNullOrEmpty(x))
						return items.Where(y => y.ToString().IndexOf(x, StringComparison.CurrentCultureIgnoreCase) >= 0)
							.ToObservableCollection();
					return items.ToObservableCollection();
				})
				.Subscribe(Items);

			// Each new address list resubscribes to its entries' change events; a null list
			// contributes no events.
			TypeFilter.Changed()
				.Merge(Addresses2
					.SelectMany(x => x?
						.Select(p => p.Changed())
						.Merge() ?? Observable.Empty<System.Reactive.EventPattern<System.ComponentModel.PropertyChangedEventArgs>>()))
				.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.Subscribe(x => { Util.LogResult(Reload()); });
		}

		public NotifyValue<IList<Selectable<Address>>> Addresses2 { get; set; }

		public NotifyValue<BaseDocumentView> Document { get; set; }
		public NotifyValue<BaseDocumentView> Ticket { get; set; }

		public NotifyValue<DocumentType> TypeFilter { get; set; }
		public NotifyValue<bool> CanPrintItem { get; set; }
		public NotifyValue<bool> CanTicket { get; set; }
		public NotifyValue<bool> CanReload { get; set; }
		public NotifyValue<bool> CanUpload { get; set; }
		public NotifyValue<string> SearchTerm { get; set; }
		public NotifyValue<DateTime> Begin { get; set; }
		public NotifyValue<DateTime> End { get; set; }
		public NotifyValue<ObservableCollection<Document>> Items { get; set; }
		public NotifyValue<Document> CurrentItem { get; set; }

		public override async Task Load()
		{
			Addresses2.Value = Addresses.Select(x => new Selectable<Address>(x)).ToList();
			await base.Load();
			await Reload();
		}

		private async Task<Document[]> GetDocuments(IHsClient connect, DateTime startDate, DateTime endDate)
		{
			// The end bound is moved back one second, so an exclusive midnight end becomes
			// 23:59:59 of the day before.
			var filter = new DocumentFilter {
				StartDate = startDate.ToString("yyyy-MM-dd HH:mm:ss"),
				EndDate = endDate.AddSeconds(-1).ToString("yyyy-MM-dd HH:mm:ss")
			};

			try {
				Document[] rawDocs;
				if (TypeFilter.Value == DocumentType.Income)
					rawDocs = await connect.GetDocuments<IncomeDocument>(5000, filter);
				else
					rawDocs = await connect.GetDocuments<OutcomeDocument>(5000, filter);

				var docs = rawDocs.OrderByDescending(x => x.Date).ToArray();
				// Each document keeps the connection it came from, used later for name lookups,
				// viewing and saving.
				docs.Each(x => x.Connect = connect);
				return docs;
			}
			catch (Exception ex) {
				log.Error("Ошибка получения документов из ИС Честный знак!", ex);
				Manager.Error($"Ошибка получения документов из ИС Честный знак!\n{HsClient.HandleException(ex)}");
			}

			return new Document[0];
		}


		public async Task Reload()
		{
			CanTicket.Value = TypeFilter.Value == DocumentType.Outcome;

			try {
				IsLoading.Level++;
				var docs = new List<Document>();

				SearchTerm.Value = null;

				foreach (var connect in _connects) {
					// End plus one day here, minus one second in GetDocuments, covers all of End's
					// day: End at midnight of a day gives an end of 23:59:59 that same day.
					docs.AddRange(await GetDocuments(connect.Value, Begin.Value, End.Value.AddDays(1)));
				}

				// With no address selected, no HonestSign ids are collected and the list comes out
				// empty.
				var addressIds = Addresses2.Value.Where(x => x.IsSelected).Select(x => x.Item.Id).ToArray();
				var honestSignIds = Settings.Value.Waybills.Where(x => x.BelongsToAddress != null && addressIds.Contains(x.BelongsToAddress.Id))
					.Select(x => x.HonestSignId).Where(x => !string.IsNullOrEmpty(x)).ToArray();

				// items is set together with Items so later searches filter the new list; a
				// document's type must also appear in SupportDocument.
				Items.Value = items = docs.Where(x => honestSignIds.Contains(x.Receiver) || honestSignIds.Contains(x.Sender))
					.Where(x => Models.HonestSign.Xml.Document.SupportDocument.Contains(x.DocType))
					.OrderByDescending(x => x.Date)
					.ToObservableCollection();
			}
			finally {
				IsLoading.Level--;
			}
		}

		public async Task DocumentOpen()
		{
			var doc = CurrentItem.Value;
			if (doc == null)
				return;

			await Open(doc.Connect, doc.Id, false);
		}

		public async Task DocumentSave()
		{
			var doc = CurrentItem.Value;
			if (doc == null)
				return;

			await Save(doc.Connect, doc.Id, false);
		}

		public async Task TicketOpen()
		{
			var doc = CurrentItem.Value;
			if (doc == null)
				return;

			await Open(doc.Connect, doc.Id, true);
		}

		public async Task TicketSave()
		{
			var doc = CurrentItem.Value;
			if (doc == null)
				return;

			await Save(doc.Connect, doc.Id, true);
		}
	}
}
