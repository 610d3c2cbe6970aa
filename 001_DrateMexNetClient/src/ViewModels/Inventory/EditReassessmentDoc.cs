using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Parts;
using Caliburn.Micro;
using NHibernate.Linq;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// Editor of a reassessment: each line reprices a whole lot of the document's address (its goods are reserved
	/// until posting moves them to a new lot at the new price). The new price can be typed in the grid.
	/// </summary>
	public class EditReassessmentDoc : SlimScreen
	{
		// The totals row under the grid, on the paths of the grid's columns.
		public class LinesTotalRow
		{
			public string Product { get; set; } = "Итого:";
			public decimal Quantity { get; set; }
			public decimal? SrcRetailSum { get; set; }
			public decimal? RetailSum { get; set; }
			public decimal? DifferenceRetailSumSrc { get; set; }
		}

		private Guid id;
		private List<LinesTotalRow> linesTotal = new List<LinesTotalRow>();

		private EditReassessmentDoc()
		{
			DisplayName = "Редактирование документа переоценки";
			Lines = new ReactiveCollection<ReassessmentLine>();
			Lines.CollectionChanged += (sender, args) => UpdateTotal();
			SearchBehavior = new SearchBehavior(this);
			// A term selects the first line whose product or series holds it.
			SearchBehavior.ActiveSearchTerm.Where(x => !string.IsNullOrEmpty(x))
				.Subscribe(x => {
					var line = Lines.FirstOrDefault(l => l.Product?.IndexOf(x, StringComparison.CurrentCultureIgnoreCase) >= 0
						|| l.SerialNumber?.IndexOf(x, StringComparison.CurrentCultureIgnoreCase) >= 0);
					if (line != null)
						CurrentLine.Value = line;
				});
		}

		public EditReassessmentDoc(Guid id) : this()
		{
			this.id = id;
		}

		public NotifyValue<ReassessmentDoc> Doc { get; set; }
		public ReactiveCollection<ReassessmentLine> Lines { get; set; }
		public NotifyValue<ReassessmentLine> CurrentLine { get; set; }
		public SearchBehavior SearchBehavior { get; }
		public NotifyValue<bool> CanAdd { get; set; }
		public NotifyValue<bool> CanDelete { get; set; }
		public NotifyValue<bool> CanPost { get; set; }
		public NotifyValue<bool> CanPrintAct { get; set; }

		public List<LinesTotalRow> LinesTotal
		{
			get => linesTotal;
			private set {
				linesTotal = value;
				NotifyOfPropertyChange(nameof(LinesTotal));
			}
		}

		protected override void OnInitialize()
		{
			base.OnInitialize();
			var canWrite = Login?.HasWritePermission(PermissionItem.ReassessmentDoc) ?? false;
			var opened = Doc.Select(x => x?.Status == DocStatus.Opened && canWrite);
			opened.Subscribe(CanAdd);
			opened.Subscribe(CanPost);
			opened.CombineLatest(CurrentLine, (x, y) => x && y != null).Subscribe(CanDelete);
			Doc.Select(x => x != null).Subscribe(CanPrintAct);
		}

		protected override void OnDeactivate(bool close)
		{
			if (!IsAsyncOperationInProgress)
				Save().LogResult();
			base.OnDeactivate(close);
		}

		public override async Task Load()
		{
			Doc.Value = await Session(s => s.Query<ReassessmentDoc>()
				.Fetch(x => x.Address)
				.FetchMany(x => x.Lines)
				.ThenFetch(x => x.SrcStock)
				.Where(x => x.Id == id)
				.ToList()
				.First());
			DisplayName = $"Переоценка {Doc.Value.NumberDoc}";
			Lines.Reset(Doc.Value.Lines);
		}

		private void UpdateTotal()
		{
			LinesTotal = new List<LinesTotalRow> {
				new LinesTotalRow {
					Quantity = Lines.Sum(x => x.Quantity),
					SrcRetailSum = Lines.Sum(x => x.SrcRetailSum),
					RetailSum = Lines.Sum(x => x.RetailSum),
					DifferenceRetailSumSrc = Lines.Sum(x => x.DifferenceRetailSumSrc),
				}
			};
		}

		/// <summary>
		/// Picks lots of the address (expiry window preset, the ticked ones or the current one) and asks the new
		/// retail price of each; a lot already on the document is skipped.
		/// </summary>
		public async Task Add()
		{
			if (!CanAdd)
				return;
			var search = new StockSearch(Doc.Value.Address, mode: StockSearch.Mode.Reassesment);
			await ExecuteAsync(new DialogResult(search, fullScreen: true));
			var stocks = search.Items.Value?.Where(x => x.Selected).ToList() ?? new List<Stock>();
			if (stocks.Count == 0 && search.CurrentItem.Value != null)
				stocks.Add(search.CurrentItem.Value);
			foreach (var stock in stocks)
				await Add(stock);
		}

		// A group of lots picked by receipt date and price ranges (StockGroupSearch), each repriced as one lot is.
		public async Task AddGroup()
		{
			if (!CanAdd)
				return;
			var search = new StockGroupSearch(Doc.Value.Address);
			await Dialog(search, resizable: true);
			foreach (var stock in search.SelectedItems)
				await Add(stock);
		}

		public async Task Add(Stock stock)
		{
			if (Lines.Any(x => x.SrcStock?.Id == stock.Id)) {
				Manager.Warning($"Товар '{stock.Product}' уже есть в документе");
				return;
			}
			var edit = new EditStock(stock, EditStock.Mode.EditRetailCostAndQuantity, editCopy: true) {
				IsEnabledReassessmentLineQty = false,
			};
			await ExecuteAsync(new DialogResult(edit));
			var dst = edit.Stock.Value;
			if (dst.RetailCost == stock.RetailCost) {
				Manager.Warning($"Цена товара '{stock.Product}' не изменилась");
				return;
			}
			await Session(s => {
				var src = s.Get<Stock>(stock.Id);
				Doc.Value.AddLine(s, src, dst);
			});
			Lines.Reset(Doc.Value.Lines);
			CurrentLine.Value = Lines.LastOrDefault();
			await Save();
			NotifyDbChanged(typeof(Stock));
		}

		/// <summary>
		/// Deletes the ticked lines, or the current one when none is ticked.
		/// </summary>
		public async Task Delete()
		{
			if (!CanDelete)
				return;
			var lines = Lines.Where(x => x.Selected).ToList();
			if (lines.Count == 0)
				lines.Add(CurrentLine.Value);
			if (!Confirm(lines.Count > 1 ? "Удалить выбранные строки?" : "Удалить выбранную строку?"))
				return;
			await using (var session = await OpenSessionAsync()) {
				foreach (var line in lines)
					await Doc.Value.DeleteLine(session, line);
				await session.Commit();
			}
			Lines.Reset(Doc.Value.Lines);
			await Save();
			NotifyDbChanged(typeof(Stock));
		}

		public async Task Post()
		{
			if (!CanPost)
				return;
			if (Lines.Count == 0) {
				Manager.Warning("Документ не содержит строк");
				return;
			}
			if (Lines.Any(x => x.RetailCost == null || x.RetailCost <= 0)) {
				Manager.Warning("Не у всех строк указана новая розничная цена");
				return;
			}
			if (!Confirm($"Провести документ {Doc.Value}?"))
				return;
			await Save();
			await Waybills.Marking.TryScan(this, Doc.Value);
			using (TryLockUI2()) {
				await Session(s => s.Load<ReassessmentDoc>(id).Post(s));
				NotifyDbChanged(typeof(ReassessmentDoc));
				NotifyDbChanged(typeof(Stock));
				await Load();
			}
		}

		public IEnumerable<IResult> PrintAct()
		{
			return Preview("Акт переоценки", new ReassessmentActDocument(Doc.Value, Lines.ToArray()));
		}

		// Writes the header and the prices typed in the grid of an open document.
		public async Task Save()
		{
			if (Doc.Value == null || Doc.Value.Status != DocStatus.Opened)
				return;
			await Session(s => {
				foreach (var line in Lines)
					s.Update(line);
				s.Update(Doc.Value);
			});
			UpdateTotal();
			NotifyDbChanged(typeof(ReassessmentDoc));
		}
	}
}
