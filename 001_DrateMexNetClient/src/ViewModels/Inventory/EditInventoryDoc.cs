/*
 * Shows one surplus document with its lines. It lets the user add lines from a lot of the address
 * or from the catalogue, delete them, scan marking and post. OnInitialize ties CanDelete, CanPost
 * and CanMarking to Doc and CurrentLine, and Add and AddFromCatalog are gated by CanPost as well.
 * Added or removed lines are written at once and mirrored in both Doc.Value.Lines and the grid's
 * Lines. Post writes through a freshly loaded document and then reloads, which resets both lists.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Waybills;
using NHibernate.Linq;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// A surplus document («Излишки») with its lines: posting brings the lines into their lots,
	/// deleting a line of an open document drops it with its marking codes. The accounting date is
	/// saved when the screen is left.
	/// </summary>
	public class EditInventoryDoc : SlimScreen
	{
		private readonly Guid id;

		public EditInventoryDoc(Guid id)
		{
			this.id = id;
			DisplayName = "Излишки";
			Lines = new ReactiveCollection<InventoryLine>();
		}

		public NotifyValue<InventoryDoc> Doc { get; set; }
		public ReactiveCollection<InventoryLine> Lines { get; set; }
		public NotifyValue<InventoryLine> CurrentLine { get; set; }
		public NotifyValue<bool> CanDelete { get; set; }
		public NotifyValue<bool> CanPost { get; set; }
		public NotifyValue<bool> CanMarking { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();
			// Permission is read once, when the screen is initialised.
			var canWrite = Login.HasWritePermission(PermissionItem.InventoryDoc);
			// A null or posted document gives false.
			var isOpen = Doc.Select(x => x?.IsNotPosted == true && canWrite);
			// CombineLatest emits only after both Doc and CurrentLine have produced a value;
			// CanDelete also needs a current line.
			isOpen.CombineLatest(CurrentLine, (x, y) => x && y != null).Subscribe(CanDelete);
			isOpen.Subscribe(CanPost);
			Doc.Select(x => x != null).Subscribe(CanMarking);
		}

		public override async Task Load()
		{
			Doc.Value = await Session(s => s.Query<InventoryDoc>()
				.Fetch(x => x.Address)
				.FetchMany(x => x.Lines)
				.ThenFetch(x => x.Stock)
				.Where(x => x.Id == id)
				.ToList()
				.First());
			DisplayName = "Излишки " + Doc.Value.NumberDoc;
			Lines.Reset(Doc.Value.Lines);
		}

		// A surplus of a lot of the address, picked in the stock search; the quantity found is asked.
		public async Task Add()
		{
			// Adding is allowed only while CanPost holds: an open document and write permission.
			if (!CanPost)
				return;
			var search = new StockSearch(Doc.Value.Address);
			await Dialog(search, false, true);
			// The quantity has no upper limit because a surplus is not bounded by what the lot
			// holds; at least 1 is required.
			var edit = new EditStock(search.CurrentItem.Value, EditStock.Mode.EditQuantity) { MinQuantity = 1, MaxQuantity = decimal.MaxValue };
			await Dialog(edit);
			await AddLine(new InventoryLine(Doc.Value, search.CurrentItem.Value, edit.Stock.Value.Quantity));
		}

		// A surplus of goods the address has no lot of: a new empty lot of the catalogue's product that posting fills.
		public async Task AddFromCatalog()
		{
			if (!CanPost)
				return;
			var dialog = new AddWaybillLineFromCatalog { RetailCostRequired = true };
			await Dialog(dialog);
			var product = dialog.CurrentProduct.Value;
			var stock = new Stock {
				Address = Doc.Value.Address,
				AddressName = Doc.Value.Address.Name,
				Product = product.Name,
				ProductGuidId = product.GuidId,
				CatalogGuidId = product.Catalog.GuidId,
				Producer = dialog.CurrentProducer.Value?.Name,
				ProducerId = dialog.CurrentProducer.Value?.Id,
				SupplierCost = dialog.SupplierCost.Value,
				RetailCost = dialog.RetailCost.Value,
				Nds = dialog.Nds.Value,
				Status = StockStatus.Available,
			};
			// The new lot is saved in its own session before the line that points to it.
			await Session(s => s.Save(stock));
			await AddLine(new InventoryLine(Doc.Value, stock, dialog.Quantity.Value));
		}

		private async Task AddLine(InventoryLine line)
		{
			await Session(s => s.Save(line));
			// Both lists are updated, so the document and the grid agree without a reload.
			Doc.Value.Lines.Add(line);
			Lines.Add(line);
			CurrentLine.Value = line;
		}

		public async Task Delete()
		{
			if (!CanDelete || !Confirm("Удалить выбранную строку?"))
				return;
			var line = CurrentLine.Value;
			await using (var s = await OpenSessionAsync()) {
				// The line's marking records are removed in the same session as the line, before
				// the single commit.
				await SgtinAction.DeleteDocumentLine(s, line);
				await s.Delete(line);
				await s.Commit();
			}
			Doc.Value.Lines.Remove(line);
			Lines.Remove(line);
		}

		public async Task Post()
		{
			if (!CanPost || !Confirm($"Провести документ {Doc.Value}?"))
				return;
			await Waybills.Marking.TryScan(this, Doc.Value);
			using (TryLockUI2()) {
				// The document is loaded from the session, so posting uses the stored state rather
				// than the screen's object.
				await Session(s => s.Load<InventoryDoc>(id).Post(s));
			}
			NotifyDbChanged(typeof(InventoryDoc));
			NotifyDbChanged(typeof(Stock));
			// The reload shows the posted state; CanPost and CanDelete turn false through the Doc
			// subscriptions.
			await Load();
		}

		public async Task Marking()
		{
			// The marking dialog is read only once the document can no longer be posted.
			await Dialog(new Waybills.Marking(Doc.Value, false, !CanPost), false, true);
		}

		public void OpenOperationReport()
		{
			Shell.Navigate(new ActionLog(DrateMex.Contract.LogDocType.Инвентаризация, Doc.Value.NumberDoc));
		}

		protected override void OnDeactivate(bool close)
		{
			// Only an open document, under write permission, is written on leave; the save is not
			// awaited, and its result goes to LogResult.
			if (Doc.Value?.IsNotPosted == true && Login.HasWritePermission(PermissionItem.InventoryDoc))
				Session(s => s.Update(Doc.Value)).LogResult();
			base.OnDeactivate(close);
		}
	}
}
