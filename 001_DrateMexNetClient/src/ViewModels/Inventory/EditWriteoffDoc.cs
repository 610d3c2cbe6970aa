using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using Common.NHibernate;
using NHibernate.Linq;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// Editor of a write-off: lines are picked from the stock of the document's address (expiry window preset), each
	/// reserves its goods; posting spends the reserves with the quantities the marking scan allows.
	/// </summary>
	public class EditWriteoffDoc : SlimScreen, IBarcodeAware
	{
		private Guid id;

		private EditWriteoffDoc()
		{
			DisplayName = "Редактирование документа списания";
			Lines = new ReactiveCollection<WriteoffLine>();
			Lines.CollectionChanged += (sender, args) => UpdateTotal();
		}

		public EditWriteoffDoc(Guid id) : this()
		{
			this.id = id;
		}

		public NotifyValue<WriteoffDoc> Doc { get; set; }
		public ReactiveCollection<WriteoffLine> Lines { get; set; }
		public NotifyValue<WriteoffLine> CurrentLine { get; set; }
		public NotifyValue<List<WriteoffDocDocSumm>> Total { get; set; }
		public NotifyValue<bool> CanAdd { get; set; }
		public NotifyValue<bool> CanEditLine { get; set; }
		public NotifyValue<bool> CanDelete { get; set; }
		public NotifyValue<bool> CanPost { get; set; }
		public NotifyValue<bool> CanMarking { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();
			var canWrite = Login?.HasWritePermission(PermissionItem.WriteoffDoc) ?? false;
			var opened = Doc.Select(x => x?.Status == DocStatus.Opened && canWrite);
			opened.Subscribe(CanAdd);
			opened.Subscribe(CanPost);
			opened.CombineLatest(CurrentLine, (x, y) => x && y != null).Subscribe(CanEditLine);
			opened.CombineLatest(CurrentLine, (x, y) => x && y != null).Subscribe(CanDelete);
			Doc.Select(x => x != null).Subscribe(CanMarking);
		}

		protected override void OnDeactivate(bool close)
		{
			if (!IsAsyncOperationInProgress)
				Save().LogResult();
			base.OnDeactivate(close);
		}

		public override async Task Load()
		{
			Doc.Value = await Session(s => s.Query<WriteoffDoc>()
				.Fetch(x => x.Address)
				.Fetch(x => x.Reason)
				.FetchMany(x => x.Lines)
				.ThenFetch(x => x.Stock)
				.Where(x => x.Id == id)
				.ToList()
				.First());
			DisplayName = $"Списание {Doc.Value.NumberDoc}";
			Lines.Reset(Doc.Value.Lines);
		}

		void IBarcodeAware.BarcodeScanned(string barcode)
		{
			BarcodeScanned(barcode).ProcessResult();
		}

		/// <summary>
		/// A marking code adds the available lot of the document's address that holds it; any other barcode selects
		/// the line with that barcode.
		/// </summary>
		public async Task BarcodeScanned(string barcode)
		{
			if (!SgtinAction.IsMatchSgtin(barcode)) {
				var line = Lines.FirstOrDefault(x => x.Barcode == barcode);
				if (line != null)
					CurrentLine.Value = line;
				return;
			}
			if (!CanAdd)
				return;
			var addressId = Doc.Value.Address.Id;
			var stock = await Query(s => Stock.SearchBySgtins(s, barcode)
				.Where(x => x.Quantity > 0 && !x.Hidden && x.Status == StockStatus.Available && x.Address.Id == addressId)
				.FirstOrDefault());
			if (stock == null)
				throw new EndUserException("Не удалось обнаружить остаток по КИЗу");
			if (await CheckSgtinHS(Doc.Value, barcode, stock))
				return;
			stock.SgtinBarcodeScanned = barcode;
			await Add(stock);
		}

		public async Task Add()
		{
			if (!CanAdd)
				return;
			var search = new StockSearch(Doc.Value.Address, mode: StockSearch.Mode.WriteoffDoc);
			search.AvailableStatues = new[] { StockStatus.Available, StockStatus.Quarantine };
			await ExecuteAsync(new DialogResult(search, fullScreen: true));
			if (search.CurrentItem.Value == null)
				return;
			await Add(search.CurrentItem.Value);
		}

		/// <summary>
		/// Adds the lot with the quantity the user enters (at most what is free); a lot already on the document opens
		/// its line for a new quantity instead.
		/// </summary>
		public async Task Add(Stock stock)
		{
			if (IsAsyncOperationInProgress)
				return;
			var existing = Lines.FirstOrDefault(x => x.Stock?.Id == stock.Id);
			if (existing != null) {
				CurrentLine.Value = existing;
				await EditLine();
				return;
			}
			var edit = new EditStock(stock.Clone(), EditStock.Mode.EditQuantity) {
				MinQuantity = 1,
				MaxQuantity = stock.Quantity,
			};
			await ExecuteAsync(new DialogResult(edit));
			var (line, log, reserve) = Doc.Value.AddLine(stock, edit.Stock.Value.Quantity);
			await Session(s => {
				s.Save(line);
				s.SaveNotNull(log);
				s.SaveNotNull(reserve);
				s.Update(stock);
				if (!string.IsNullOrEmpty(stock.SgtinBarcodeScanned))
					SgtinAction.CreateConfirmSgtinActionsForDocLine(s, Doc.Value, line, new List<string> { stock.SgtinBarcodeScanned });
			});
			stock.SgtinBarcodeScanned = null;
			Lines.Add(line);
			CurrentLine.Value = line;
			await Save();
			NotifyDbChanged(typeof(Stock));
		}

		/// <summary>
		/// A new quantity of the current line: the old reserve goes back to the lot, the new one is taken.
		/// </summary>
		public async Task EditLine()
		{
			if (!CanEditLine)
				return;
			var line = CurrentLine.Value;
			var stock = line.Stock.Clone();
			stock.Quantity = line.Quantity;
			var edit = new EditStock(stock, EditStock.Mode.EditQuantity) {
				MinQuantity = 1,
				MaxQuantity = line.Stock.Quantity + line.Quantity,
			};
			await ExecuteAsync(new DialogResult(edit));
			var (logs, reserves) = line.UpdateQuantity(edit.Stock.Value.Quantity);
			await Session(s => {
				s.Update(line.Stock);
				s.Update(line);
				s.SaveEach(logs);
				s.SaveEach(reserves);
			});
			UpdateTotal();
			await Save();
			NotifyDbChanged(typeof(Stock));
		}

		private void UpdateTotal()
		{
			Total.Value = new List<WriteoffDocDocSumm> { new WriteoffDocDocSumm(Lines.ToArray()) };
		}

		public async Task Delete()
		{
			if (!CanDelete)
				return;
			if (!Confirm("Удалить выбранную строку?"))
				return;
			var line = CurrentLine.Value;
			await using (var session = await OpenSessionAsync()) {
				await Doc.Value.DeleteLine(Config, session, line);
				await session.Commit();
			}
			Lines.Remove(line);
			await Save();
			NotifyDbChanged(typeof(Stock));
		}

		/// <summary>
		/// Posts the document as the list screen does: the marking scan may cut quantities, the sync runs first.
		/// </summary>
		public async Task Post()
		{
			if (!CanPost)
				return;
			if (!Confirm($"Провести документ {Doc.Value}?"))
				return;
			await Save();
			var quantities = await Waybills.Marking.TryScan(this, Doc.Value);
			using (TryLockUI2()) {
				await Sync();
				await Session(s => s.Load<WriteoffDoc>(id).PostWithNewQuantities(s, Login, quantities));
				if (Doc.Value.Lines.Any(x => x.Stock?.KatMark == 2))
					Manager.Warning("Документ проведен. НЕ забудьте отправить информацию о маркированной позиции через ЭДО!");
				NotifyDbChanged(typeof(WriteoffDoc));
				NotifyDbChanged(typeof(Stock));
				await Load();
			}
		}

		public Task Marking()
		{
			if (!CanMarking)
				return Task.CompletedTask;
			return Dialog(new Waybills.Marking(Doc.Value, false, Doc.Value.Status != DocStatus.Opened));
		}

		// Writes the header (comment, accounting date) of an open document.
		public async Task Save()
		{
			if (Doc.Value == null || Doc.Value.Status != DocStatus.Opened)
				return;
			await Session(s => s.Update(Doc.Value));
			NotifyDbChanged(typeof(WriteoffDoc));
		}
	}
}
