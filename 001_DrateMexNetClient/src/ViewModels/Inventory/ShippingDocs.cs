/*
 * Shows a list of ShippingDoc records, narrowed by a date filter and by the selected addresses,
 * and lets the user create, delete, post and unpost them. The list reloads whenever the database
 * signals a change, the filter changes or the address selection changes. Delete, Post and Unpost
 * share SelectedItems: when it is empty they fall back to the current item, and they clear it once
 * their work is done. The Can* flags are recomputed on each change of the current item and gate
 * these commands. After a change, Notify and Update refresh this list and other views of documents
 * and stock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Waybills;
using ReactiveUI;
using NHibernate;
using NHibernate.Linq;
using System.Windows;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class ShippingDocs : SlimScreen
	{
		public SimpleDocFilter Filter { get; } = new SimpleDocFilter(30);

		public ShippingDocs()
		{
			AddressSelector = new AddressesFilterSaveState(this);
			DisplayName = "Расходная накладная";
			SelectedItems = new List<ShippingDoc>();

			// SelectMany starts a new query for each change without cancelling earlier ones, and
			// Items receives each result as it completes.
			Observable.Merge(DbReloadToken, Filter.GetChanges(), AddressSelector.GetChanges())
				.SelectMany(_ => RxQuery(LoadItems))
				.Subscribe(Items);

			TrackDb(typeof(ShippingDoc));
		}

		public NotifyValue<ShippingDoc> CurrentItem { get; set; }
		public NotifyValue<List<ShippingDoc>> Items { get; set; }
		public List<ShippingDoc> SelectedItems { get; set; }
		public NotifyValue<bool> CanCreate { get; set; }
		public NotifyValue<bool> CanDelete { get; set; }
		public NotifyValue<bool> CanPost { get; set; }
		public NotifyValue<bool> CanUnpost { get; set; }
		public AddressesFilterSaveState AddressSelector { get; }

		public override System.Threading.Tasks.Task Load()
		{
			AddressSelector.SetSource(Addresses);
			return base.Load();
		}

		protected override void OnInitialize()
		{
			base.OnInitialize();

			// Write permission is read once at initialization, so the flags do not follow later
			// permission changes.
			var canWrite = Login.HasWritePermission(PermissionItem.ShippingDoc);
			CanCreate.Value = canWrite;
			CurrentItem.Subscribe(x => {
				// CanDelete запрещает удаление проведенных документов, чтобы запретить удаление перемещений
				// между проведенными документами если отключить CanDelete то можно удалить перемещения между
				// проведенными документами
				// в этом случае
				// 1. при удалении перемещения не будет удаляться перемещение с другой стороны
				// 2. при удалении перемещения партия будет создана заново, хотя она уже была отправлена
				CanDelete.Value = x?.Status == DocStatus.Opened && canWrite;
				// A null current item gives false here, because a null Status never equals Opened
				// or Closed.
				CanPost.Value = x?.Status == DocStatus.Opened && canWrite;
				CanUnpost.Value = x?.Status == DocStatus.Closed && canWrite;
			});
		}

		private List<ShippingDoc> LoadItems(IStatelessSession session)
		{
			IQueryable<ShippingDoc> query;
			query = session.Query<ShippingDoc>();
			query = Filter.Query(query);
			var addresses = AddressSelector.GetFilter();
			// A null filter means no address restriction; a non-null empty collection would match
			// no documents.
			if (addresses != null)
				query = query.Where(x => addresses.Contains(x.Address));

			// NHibernate stateless sessions cannot lazy-load, so the related entities and lines
			// the list needs are fetched eagerly. Hidden documents are dropped, and documents
			// marked IsOtherApp appear only once Closed. Newest dates come first.
			return query.Fetch(x => x.Address)
				.Fetch(x => x.ShipTo)
				.Fetch(x => x.ShipToAddress)
				.Fetch(x => x.Lines)
				.Where(x => !x.Hidden)
				.Where(x => !x.IsOtherApp || x.Status == DocStatus.Closed)
				.OrderByDescending(x => x.Date).ToList();
		}
		public async System.Threading.Tasks.Task Create()
		{
			// With no addresses, nothing happens; otherwise the new document starts with the first
			// address.
			if (Addresses.Length == 0)
				return;

			var doc = new ShippingDoc(Addresses[0], App, Login);
			await Dialog(new CreateShippingDoc(GQLServiceClient, doc));
			// The editor opens after the dialog returns, whatever the dialog's outcome.
			Shell.Navigate(new EditShippingDoc(doc.Id));
		}

		public async System.Threading.Tasks.Task Delete()
		{
			if (!CanDelete)
				return;
			if (!SelectedItems.Any())
				SelectedItems.Add(CurrentItem.Value);

			var multiple = SelectedItems.Count() > 1;
			if (!Confirm(multiple ? "Удалить выбранные документы?" : "Удалить выбранный документ?"))
				return;

			// Posted documents only trigger a warning; the filter below removes them before
			// deletion.
			if (SelectedItems.Any(x => !x.IsNotPosted))
				Manager.Warning("Обнаружены проведенные документы, они удалены не будут!");

			var docs_ids = SelectedItems.Where(x => x.IsNotPosted).Select(x=>x.Id).ToArray();
			await using (var session = await OpenSessionAsync()) {
				// Lines are loaded with their stock and unpacking source so that doc.Delete has
				// them, and all deletions are committed together.
				var docs = await session.Query<ShippingDoc>().FetchMany(x=> x.Lines).ThenFetch(x=> x.Stock).ThenFetch(x=> x.UnpackingSource)
					       .Where(x => docs_ids.Contains(x.Id)).ToList();
				foreach (var doc in docs)
					await doc.Delete(Config, session);
				await session.Commit();
			}
			SelectedItems.Clear();
			Notify();
			Update();
		}

		public async System.Threading.Tasks.Task Post()
		{
			if (!CanPost)
				return;
			if (!SelectedItems.Any())
				SelectedItems.Add(CurrentItem.Value);

			var multiple = SelectedItems.Count() > 1;
			if (!Confirm(multiple ? "Провести выбранные документы?" : "Провести выбранный документ?"))
				return;

			// This dialog checks the numbers of the unposted selected documents. If an external
			// number is already taken, the code opens that document's editor and stops posting.
			var dlg = new CheckNumberData(SelectedItems.Where(x => x.IsNotPosted).ToList(), GQLServiceClient);
			await ExecuteAsync(new DialogResult(dlg));
			if (dlg.WasCancelled)
				return;
			if (dlg.NotFreeExternalNumberdoc != null) {
				Shell.Navigate(new EditShippingDoc(dlg.NotFreeExternalNumberdoc.Value));
				return;
			}

			var needCreateWaybills = false;
			var addr = "";
			// Builds text such as "12 - Store A, 15 - Store B" from unposted documents that have a
			// ship-to address.
			foreach (var item in SelectedItems.Where(x => x.IsNotPosted && x.ShipToAddress != null)) {
				if (addr == "")
					addr = $"{item.NumberDoc} - {item.ShipToAddress.NameExt}";
				else addr = $"{addr}, {item.NumberDoc} - {item.ShipToAddress.NameExt}";
			}
			// The question is asked only when at least one such document exists; otherwise no
			// waybills are created.
			if (addr != "")
				needCreateWaybills = Confirm($"Хотите ли Вы создать документы приходных накладных на основе выбранных расходных накладных для соттветствующих адресов:\n{addr}?");

			var curDoc = CurrentItem.Value;

			//если есть маркированные товары - проверяем КМ
			await Marking.TryScan(this, curDoc);
			//проверка КМ, введенных вручную
			foreach (var item in SelectedItems.Where(x => x.IsNotPosted && x.ShipToAddress != null)) {
				// For each document, this collects the codes recorded on its lines. It then checks
				// whether the same codes on the source waybill lines still have status New, Ready
				// or Sent. If so, choosing Cancel aborts posting for every selected document.
				var SgtinActionsNotReciveHonestSign = false;
				await Session(s => {
					var DocLinesIds = item.Lines.Select(x => x.Id).ToList();
					var DocWaybillLinesIds = item.Lines.Select(x => x.WaybillLineId).ToList();
					var DocLinesSgtins = s.Query<SgtinAction>().Where(x => DocLinesIds.Contains(x.DocLineId)).Select(x=> x.Sgtin).ToList();
					SgtinActionsNotReciveHonestSign = s.Query<SgtinAction>().Where(x => DocWaybillLinesIds.Contains(x.DocLineId) && DocLinesSgtins.Contains(x.Sgtin))
						.Any(x => x.Status == SgtinActionStatus.New || x.Status == SgtinActionStatus.Ready || x.Status == SgtinActionStatus.Sent);
				});
				if (SgtinActionsNotReciveHonestSign)
				{
					var res = Manager.Question("Одна или несколько приходных накладных с добавленными КИЗ не были отправлена в ЧЗ.\r\nОтправка документа вн.перемещение в ЧЗ завершиться ошибкой - \"Недопустимый переход в товаропроводящей цепочке\".\r\nНеобходимо сначала отправить приходные накладные в ЧЗ и после проводить документ расходная накладная.\r\nПровести документ?", MessageBoxButton.OKCancel);
					if (res == MessageBoxResult.Cancel) return;
				}
			}

			// Each document is reloaded by Id inside one session, so posting works on that
			// session's entities rather than on the list objects.
			using (TryLockUI2()) {
				var postDocs = SelectedItems.Where(x => x.IsNotPosted).ToArray();
				var isAnyCatMark2 = false;
				await Session(s =>
				{
					foreach (var item in postDocs) {
						var doc = s.Load<ShippingDoc>(item.Id);
						doc.Post(s, Login);

						// Waybills are created only if the user agreed and this document has a
						// ship-to address.
						if (needCreateWaybills && item.ShipToAddress != null)
							doc.CreateWaybillBasedShippingDoc(s, Settings, App, Login);

						// One line whose stock has KatMark 2 is enough to show the warning once,
						// after the session ends.
						if (doc.Lines.Any(x => x.Stock.KatMark == 2))
							isAnyCatMark2 = true;
					}
				});

				if (isAnyCatMark2)
					Manager.Warning("Документ проведен. НЕ забудьте отправить информацию о маркированной позиции через ЭДО!");

				SelectedItems.Clear();
				Notify();
				Update();
			}
		}

		public async System.Threading.Tasks.Task Unpost()
		{
			if (!CanUnpost)
				return;
			if (!SelectedItems.Any())
				SelectedItems.Add(CurrentItem.Value);

			var multiple = SelectedItems.Count() > 1;
			var questStr = multiple ? "Распровести выбранные документы?" : "Распровести выбранный документ?";
			if (!Confirm(questStr))
				return;

			using (TryLockUI2()) {
				// Only posted documents are unposted; open ones in the selection are ignored.
				var unpostDocs = SelectedItems.Where(x => !x.IsNotPosted).ToArray();
				await Session(s => {
					foreach (var item in unpostDocs)
					{
						var doc = s.Load<ShippingDoc>(item.Id);
						doc.Unpost(s, App, Login);
					}
				});
				// Unposting starts a background sync; posting does not.
				BackgroundSync();
				SelectedItems.Clear();
				Notify();
				Update();
			}
		}

		/// <summary>
		/// Both types are signalled because deleting, posting and unposting change stock as well as
		/// documents.
		/// </summary>
		private void Notify()
		{
			NotifyDbChanged(typeof(ShippingDoc));
			NotifyDbChanged(typeof(Stock));
		}

		public void OpenOperationReport()
		{
			Shell.Navigate(new ActionLog(Contract.LogDocType.ShippingDoc));
		}

		public void EnterItem()
		{
			Shell.Navigate(new EditShippingDoc(CurrentItem.Value.Id));
		}

		public void SearchLine()
		{
			Shell.Navigate(new ShippingLineSearch(Filter.Begin.Value, Filter.End.Value.AddDays(1)));
		}
	}
}
