/*
 * Lists quarantine-transfer documents and runs the commands on them. The list reloads whenever the
 * database reload token fires, the date filter changes or the address selection changes; each time
 * it reruns LoadItems through RxQuery and pushes the result into Items. OnInitialize derives the
 * command flags from the current document's status and the user's write permission. Delete, Post
 * and UnPost work on the selected documents, falling back to the current one, ask for confirmation
 * and change them in a session. They then clear the selection and call AfterEdit, which refreshes
 * the screen and reports that quarantine documents and stock changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Parts;
using DrateMex.Net.Client.ViewModels.Waybills;
using Caliburn.Micro;
using NHibernate;
using NHibernate.Linq;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
		public class QuarantineDocs : SlimScreen, IPrintable
		{
			public SimpleDocFilter Filter { get; } = new SimpleDocFilter(30);

			public QuarantineDocs()
			{
				// Must be created before the subscription below, which merges its change stream.
				AddressSelector = new AddressesFilterSaveState(this);

				DisplayName = "Перемещение в карантин";

				SelectedItems = new List<QuarantineDoc>();

				TrackDb(typeof(QuarantineDoc));

				// Any of the three sources triggers a fresh LoadItems query whose list replaces
				// Items.
				DbReloadToken.Merge(Filter.GetChanges())
					.Merge(AddressSelector.GetChanges())
					.SelectMany(_ => RxQuery(LoadItems))
					.Subscribe(Items);
			}

			public NotifyValue<List<QuarantineDoc>> Items { get; set; }
			public NotifyValue<QuarantineDoc> CurrentItem { get; set; }
			public List<QuarantineDoc> SelectedItems { get; set; }
			public NotifyValue<bool> CanCreate { get; set; }
			public NotifyValue<bool> CanDelete { get; set; }
			public NotifyValue<bool> CanPost { get; set; }
			public NotifyValue<bool> CanUnPost { get; set; }
			public NotifyValue<bool> CanEdit { get; set; }
			public AddressesFilterSaveState AddressSelector { get; }

			public override Task Load()
			{
				// The selector is given the available addresses before the base load runs.
				AddressSelector.SetSource(Addresses);
				return base.Load();
			}

			protected override void OnInitialize()
			{
				base.OnInitialize();

				// Permission is read once here and captured by the subscription below.
				var canWrite = Login.HasWritePermission(PermissionItem.QuarantineDoc);
				CanCreate.Value = canWrite;

				// An opened document with write permission enables edit, delete and post but not
				// unpost, while a closed one enables edit and unpost; a null item disables all
				// four.
				CurrentItem.Subscribe(x => {
					CanEdit.Value = x != null;
					CanDelete.Value = (x?.Status == DocStatus.Opened) && canWrite;
					CanPost.Value = (x?.Status == DocStatus.Opened) && canWrite;
					CanUnPost.Value = (x?.Status == DocStatus.Closed) && canWrite;
				});
			}

			/// <summary>
			/// Applies the date filter and then the address restriction, which is only added when
			/// the selector returns a non-null filter; hidden documents are dropped, documents from
			/// another app appear only once closed, addresses are fetched eagerly and the newest
			/// come first.
			/// </summary>
			public List<QuarantineDoc> LoadItems(IStatelessSession s)
			{
				var q = Filter.Query<QuarantineDoc>(s.Query<QuarantineDoc>());
				var addresses = AddressSelector.GetFilter();
				if (addresses != null) {
					q = q.Where(x => addresses.Contains(x.Address));
				}

				return q
					.Where(x => !x.Hidden)
					.Where(x => !x.IsOtherApp || x.Status == DocStatus.Closed)
					.Fetch(x => x.Address)
					.OrderByDescending(x => x.Date)
					.ToList();
			}

			public IEnumerable<IResult> Create()
			{
				// With no addresses no document is created.
				if (Addresses.Length == 0) {
					yield break;
				}

				// The new document starts on the first address; once the dialog returns, the list
				// refreshes and the editor opens for its id.
				var doc = new QuarantineDoc(Addresses[0], App, Login);
				yield return new DialogResult(new CreateQuarantineDoc(doc), false, false);
				Update();
				Shell.Navigate(new EditQuarantineDoc(doc.Id));
			}

			private void AfterEdit()
			{
				Update();
				NotifyDbChanged(typeof(QuarantineDoc));
				NotifyDbChanged(typeof(Stock));
			}

			/// <summary>
			/// CanEdit is true only when a current item exists, so the Value below is non-null.
			/// </summary>
			public void Open()
			{
				if (!CanEdit)
					return;

				Shell.Navigate(new EditQuarantineDoc(CurrentItem.Value.Id));
			}

			public void OpenOperationReport()
			{
				Shell.Navigate(new ActionLog(LogDocType.MoveToQuarantine));
			}

			public async Task Delete()
			{
				if (!CanDelete) {
					return;
				}

				// An empty selection falls back to the current document, so the commands also work
				// without multi-select.
				if (SelectedItems.Any() == false)
					SelectedItems.Add(CurrentItem.Value);

				var multiselect = SelectedItems.Count() > 1;
				if (!Confirm(multiselect ? "Удалить выбранные документы?" : "Удалить выбранный документ?")) {
					return;
				}

				if (SelectedItems.Any(x => !x.IsNotPosted)) {
					Manager.Warning("Обнаружены проведенные документы, они удалены не будут!");
				}

				// Only unposted documents are deleted; posted ones stay after the warning above.
				var deleteDocIds = SelectedItems.Where(x => x.IsNotPosted).Select(x => x.Id).ToArray();

				await using (var s = await OpenSessionAsync()) {
					// Loads the chosen documents in one query together with their lines, source
					// stock and unpacking sources, deletes each one and commits once.
					var deleteDocs = await s.Query<QuarantineDoc>()
						.FetchMany(x => x.Lines)
							.ThenFetch(x => x.SrcStock)
							.ThenFetch(x => x.UnpackingSource)
						.Where(x => deleteDocIds.Contains(x.Id))
						.ToList();

					foreach (var doc in deleteDocs) {
						await doc.Delete(Config, s);
					}
					await s.Commit();
				}
				// Clearing stops the next command from acting on a stale selection.
				SelectedItems.Clear();
				AfterEdit();
			}

			public async Task Post()
			{
				if (SelectedItems.Any() == false)
					SelectedItems.Add(CurrentItem.Value);

				var multiselect = SelectedItems.Count() > 1;
				if (!Confirm(multiselect ? "Провести выбранные документы?" : "Провести выбранный документ?")) {
					return;
				}

				using (TryLockUI2()) {
					var postDocs = SelectedItems.Where(x => x.IsNotPosted).ToArray();

					// Each unposted document goes through marking scan before any is posted.
					foreach (var doc in postDocs) {
						await Marking.TryScan(this, doc);
					}

					await Session(s => {
						foreach (var postDoc in postDocs) {
							// Each document is reloaded by id inside this session so that Post
							// changes a session-bound instance instead of the list's copy.
							var doc = s.Load<QuarantineDoc>(postDoc.Id);
							doc.Post(s);
						}
					});

					SelectedItems.Clear();
					AfterEdit();
				}
			}

			public async Task UnPost()
			{
				if (SelectedItems.Any() == false)
					SelectedItems.Add(CurrentItem.Value);

				var multiselect = SelectedItems.Count() > 1;
				if (!Confirm(multiselect ? "Распровести выбранные документы?" : "Распровести выбранный документ?")) {
					return;
				}

				using (TryLockUI2()) {
					// Only posted documents are unposted.
					var unpostDocs = SelectedItems.Where(x => !x.IsNotPosted).ToArray();
					await Session(s => {
						foreach (var unpostDoc in unpostDocs) {
							var doc = s.Load<QuarantineDoc>(unpostDoc.Id);
							doc.Unpost(s, App, Login);
						}
					});

					SelectedItems.Clear();
					AfterEdit();
				}
			}

			public void EnterItem()
			{
				Open();
			}

			public void SearchLine()
			{
				// The line search uses an exclusive upper bound, so one day is added to End to
				// take in the whole of End's day.
				Shell.Navigate(new QuarantineLineSearch(Filter.Begin.Value,
					Filter.End.Value.AddDays(1)));
			}
		}
}
