using System;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using Common.NHibernate;
using NHibernate.Linq;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	// One move between own addresses: lines are picked from the sender's stock and reserved
	// there until the document is posted.
	public class EditDisplacementDoc : SlimScreen
	{
		private readonly Guid id;

		public EditDisplacementDoc(Guid id)
		{
			this.id = id;
			DisplayName = "Внутреннее перемещение";
			Lines = new ReactiveCollection<DisplacementLine>();
			TrackDb(typeof(DisplacementDoc));
		}

		public NotifyValue<DisplacementDoc> Doc { get; set; }
		public ReactiveCollection<DisplacementLine> Lines { get; set; }
		public NotifyValue<DisplacementLine> CurrentLine { get; set; }

		// Editable: still in reserve, made here, and the user may write.
		public bool CanEdit => Doc.Value?.IsNotPosted == true && !Doc.Value.IsReadOnly
			&& Login.HasWritePermission(PermissionItem.DisplacementDoc);

		public override async Task Load()
		{
			Doc.Value = await Session(s => s.Query<DisplacementDoc>()
				.Fetch(x => x.Address)
				.Fetch(x => x.DstAddress)
				.FetchMany(x => x.Lines)
				.ThenFetch(x => x.SrcStock)
				.Where(x => x.Id == id)
				.ToList()
				.First());
			Lines.Reset(Doc.Value.Lines);
		}

		public async Task Add()
		{
			if (IsAsyncOperationInProgress || !CanEdit)
				return;
			var search = new StockSearch(Doc.Value.Address);
			await ExecuteAsync(new DialogResult(search, fullScreen: true));
			var srcStock = search.CurrentItem.Value;
			if (srcStock == null)
				return;
			if (Lines.Any(x => x.SrcStock.Id == srcStock.Id)) {
				Manager.Warning($"Позиция {srcStock.Product} уже есть в документе");
				return;
			}
			// The dialog edits a copy, so the quantity asked for cannot exceed what the lot has.
			var dstStock = srcStock.Clone();
			await ExecuteAsync(new DialogResult(new EditStock(dstStock, EditStock.Mode.EditQuantity) { MinQuantity = 1 }));
			var (line, log, reserve) = Doc.Value.AddLine(srcStock, dstStock.Quantity);
			await Session(s => {
				s.Save(line);
				s.SaveNotNull(log);
				s.SaveNotNull(reserve);
				s.Update(srcStock);
				s.Update(Doc.Value);
			});
			Lines.Add(line);
			NotifyDbChanged(typeof(Stock));
		}

		public async Task Delete()
		{
			if (IsAsyncOperationInProgress || !CanEdit || CurrentLine.Value == null)
				return;
			if (!Confirm("Удалить выбранную строку?"))
				return;
			var line = CurrentLine.Value;
			await using (var s = await OpenSessionAsync()) {
				await Doc.Value.DeleteLine(s, line);
				await s.Save(Doc.Value);
				await s.Commit();
			}
			Lines.Remove(line);
			NotifyDbChanged(typeof(Stock));
		}

		public async Task Post()
		{
			if (!CanEdit || !Confirm("Провести документ?"))
				return;
			await Save();
			await Waybills.Marking.TryScan(this, Doc.Value);
			using (TryLockUI2())
				await DisplacementDoc.Post(new[] { Doc.Value }, Config, Login, GQLClient);
			NotifyDbChanged(typeof(DisplacementDoc));
			NotifyDbChanged(typeof(Stock));
			await Load();
		}

		// Takes a sent move back into reserve at the sender; the model refuses a move not sent or already received.
		public Task Unpost() => Doc.Value?.IsReadOnly == true ? Task.CompletedTask : Change((doc, s) => doc.Unpost(s));

		// Takes a sent move in at its target address; the model refuses a move not sent or addressed elsewhere.
		public Task Receive() => Change((doc, s) => doc.Receive(s));

		// A sent move changed in the database under the right to write moves, then shown again with its lots.
		private async Task Change(Action<DisplacementDoc, NHibernate.ISession> change)
		{
			if (Doc.Value == null || !Login.HasWritePermission(PermissionItem.DisplacementDoc))
				return;
			using (TryLockUI2())
				await Session(s => change(s.Load<DisplacementDoc>(id), s));
			NotifyDbChanged(typeof(DisplacementDoc));
			NotifyDbChanged(typeof(Stock));
			await Load();
		}

		public Task Marking()
		{
			return Dialog(new Waybills.Marking(Doc.Value, false, !CanEdit));
		}

		// Keeps the comment typed on screen; posted documents are left as they are.
		public async Task Save()
		{
			if (Doc.Value == null || !CanEdit)
				return;
			await Session(s => s.Update(Doc.Value));
			NotifyDbChanged(typeof(DisplacementDoc));
		}

		protected override void OnDeactivate(bool close)
		{
			if (close)
				Util.LogResult(Save());
			base.OnDeactivate(close);
		}
	}
}
