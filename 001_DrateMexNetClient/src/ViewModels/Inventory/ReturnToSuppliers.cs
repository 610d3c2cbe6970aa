/*
 * Keeps a list of stock documents of type T current and routes its commands to screens picked by
 * subclasses. Changes to T in the database, the document filter and the address selection each
 * start a new LoadItems query on a stateless session, whose result replaces Items. OnInitialize
 * reads the write permission once and, with the current row, decides what can be created, opened
 * or deleted. Create, Open and SearchLine navigate to screens given by four abstract factories.
 * Delete removes documents in one session, then posts change notices for T and Stock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// A list of stock documents of one kind, in the pattern of WriteoffDocs: the open ones whatever their date, the
	/// posted ones of the period, of the chosen addresses. A new document is made by its dialog and opens in its editor.
	/// </summary>
	public abstract class SimpleDocs<T> : SlimScreen where T : SimpleDoc
	{
		/// <summary>
		/// Write access for this kind of document; it gates both Create and Delete.
		/// </summary>
		private readonly PermissionItem permission;

		protected SimpleDocs(string displayName, PermissionItem permission)
		{
			DisplayName = displayName;
			this.permission = permission;
			AddressSelector = new AddressesFilterSaveState(this);
			SelectedItems = new List<T>();
			// Registers T so that its change notices arrive through DbReloadToken, which the
			// pipeline below turns into reloads.
			TrackDb(typeof(T));
			// There is no throttle here, so every filter or address change starts its own query.
			DbReloadToken.Merge(Filter.GetChanges())
				.Merge(AddressSelector.GetChanges())
				.SelectMany(_ => RxQuery(LoadItems))
				.Subscribe(Items);
		}

		public SimpleDocFilter Filter { get; } = new SimpleDocFilter();
		public NotifyValue<List<T>> Items { get; set; }
		public NotifyValue<T> CurrentItem { get; set; }
		/// <summary>
		/// Filled with the ticked rows; Delete prefers them over CurrentItem and empties the list
		/// afterwards.
		/// </summary>
		public List<T> SelectedItems { get; set; }
		public NotifyValue<bool> CanCreate { get; set; }
		public NotifyValue<bool> CanOpen { get; set; }
		public NotifyValue<bool> CanDelete { get; set; }
		public AddressesFilterSaveState AddressSelector { get; }

		protected abstract T NewDoc(Address address);
		protected abstract IScreen CreateDialog(T doc);
		protected abstract IScreen Editor(Guid id);
		protected abstract IScreen LineSearch(DateTime begin, DateTime end);

		public override Task Load()
		{
			AddressSelector.SetSource(Addresses);
			return base.Load();
		}

		protected override void OnInitialize()
		{
			base.OnInitialize();
			// Read once, so a later change of permission is not seen until the screen is
			// initialized again.
			var canWrite = Login.HasWritePermission(permission);
			CanCreate.Value = canWrite;
			CurrentItem.Subscribe(x => {
				CanOpen.Value = x != null;
				// Only the current row is checked here; ticked rows may include posted documents,
				// which Delete filters out again.
				CanDelete.Value = x?.IsNotPosted == true && canWrite;
			});
		}

		public List<T> LoadItems(IStatelessSession s)
		{
			// Hidden documents are left out whatever the filter says.
			var query = Filter.Query(s.Query<T>()).Where(x => !x.Hidden);
			var addresses = AddressSelector.GetFilter();
			// A null filter sets no address condition; otherwise documents with no address still
			// show next to those of the chosen addresses.
			if (addresses != null)
				query = query.Where(x => x.Address == null || addresses.Contains(x.Address));
			// The address is fetched with the document because a stateless session cannot load it
			// later; the newest documents come first.
			return query.Fetch(x => x.Address).OrderByDescending(x => x.Date).ToList();
		}

		public async Task Create()
		{
			if (!CanCreate || Addresses.Length == 0)
				return;
			// The new document starts at the first address of the list; with no addresses Create
			// returns above.
			var doc = NewDoc(Addresses[0]);
			await Dialog(CreateDialog(doc));
			// The list is refreshed and the editor opened by id once the dialog has closed.
			Update();
			Shell.Navigate(Editor(doc.Id));
		}

		public void Open()
		{
			if (CanOpen)
				Shell.Navigate(Editor(CurrentItem.Value.Id));
		}

		public void EnterItem()
		{
			Open();
		}

		// The ticked documents, else the current one; posted ones stay.
		public async Task Delete()
		{
			if (!CanDelete || !Confirm("Удалить выбранные документы?"))
				return;
			var docs = SelectedItems.Count > 0 ? SelectedItems.ToArray() : new[] { CurrentItem.Value };
			await using (var s = await OpenSessionAsync()) {
				// Posted documents are skipped, and every deletion is committed together.
				foreach (var doc in docs.Where(x => x.IsNotPosted))
					await BaseDoc.DeleteDocument(await BaseDoc.GetDocument(s, doc.GetDocType(), doc.Id), s, Config, Login, Settings.Value);
				await s.Commit();
			}
			SelectedItems.Clear();
			NotifyDbChanged(typeof(T));
			NotifyDbChanged(typeof(Stock));
		}

		public void SearchLine()
		{
			// The end moves one day on: a filter ending on 31 March passes 1 April, so as an
			// exclusive upper bound the last day still counts whole.
			Shell.Navigate(LineSearch(Filter.Begin.Value, Filter.End.Value.AddDays(1)));
		}
	}

	/// <summary>
	/// Returns to suppliers, with their own permission, dialog, editor and line search.
	/// </summary>
	public class ReturnToSuppliers : SimpleDocs<ReturnDoc>
	{
		public ReturnToSuppliers() : base("Возврат поставщику", PermissionItem.ReturnToSupplier)
		{
		}

		protected override ReturnDoc NewDoc(Address address) => new ReturnDoc(address, App, Login);
		protected override IScreen CreateDialog(ReturnDoc doc) => new CreateReturnToSupplier(doc);
		protected override IScreen Editor(Guid id) => new EditReturnToSupplierDoc(id);
		protected override IScreen LineSearch(DateTime begin, DateTime end) => new ReturnLineSearch(begin, end);
	}

	/// <summary>
	/// Reassessment documents, bound to the base in the same way.
	/// </summary>
	public class ReassessmentDocs : SimpleDocs<ReassessmentDoc>
	{
		public ReassessmentDocs() : base("Переоценка", PermissionItem.ReassessmentDoc)
		{
		}

		protected override ReassessmentDoc NewDoc(Address address) => new ReassessmentDoc(address, App, Login);
		protected override IScreen CreateDialog(ReassessmentDoc doc) => new CreateReassessmentDoc(doc);
		protected override IScreen Editor(Guid id) => new EditReassessmentDoc(id);
		protected override IScreen LineSearch(DateTime begin, DateTime end) => new ReassessmentLineSearch(begin, end);
	}
}
