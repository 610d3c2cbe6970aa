#nullable disable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Inventory;
using Caliburn.Micro;
using Common.Tools;
using NHibernate.Linq;
using ReactiveUI;
using WaybillLine = DrateMex.Net.Client.Models.WaybillLine;

namespace DrateMex.Net.Client.ViewModels.Waybills
{
	public partial class Marking : SlimScreen, IBarcodeRawAware
	{
		public override async Task Load()
		{
			MarkingLine[] items;
			switch (TypeDoc) {
				case InventoryDocType.WaybillLine:
					items = await LoadWaybill();
					break;
				case InventoryDocType.Displacement:
					items = await LoadDisplacement();
					break;
				case InventoryDocType.Writeoff:
					items = await LoadWriteoff();
					break;
				case InventoryDocType.Return:
					items = await LoadReturn();
					break;
				case InventoryDocType.Shipping:
					items = await LoadShipping();
					break;
				case InventoryDocType.Reassessment:
					items = await LoadReassessment();
					break;
				case InventoryDocType.Unpack:
					items = await LoadUnpack();
					break;
				case InventoryDocType.Check:
					items = LoadCheck();
					break;
				case InventoryDocType.Inventory2:
					items = await LoadInventory2Doc();
					break;
				default:
					var doc = await Query(x => x.Get<BaseDoc>(Doc.Id));
					IEnumerable<BaseLine> suitableLines = doc.GetLines().Where(x => x.IsMarking);
					if (_stock != null) {
						suitableLines = suitableLines.Where(x => x.Stock.Id == _stock.Id || x.Stock.Id2 == _stock.Id || x.Stock.NewId == _stock.Id);
					}

					items = suitableLines.Select(x => new MarkingLine(x) { IsPosted = !doc.IsNotPosted }).ToArray();
					break;
			}

			// A preloaded set of marking lines replaces whatever the document-type branch just
			// loaded, so the database lines serve only as a fallback.
			items = this.preloadMarkingLines ?? items;

			// Actions passed in at construction are reused instead of reading the document's
			// visible actions, so this list can already hold unsaved scans.
			var sgtinActions = _initSgtinActions ?? await Session(x => SgtinAction.LoadSgtinActions(x, Doc)
				.Where(y => !y.Hidden)
				.ToList());
			var sgtinIds = sgtinActions.Where(x => x.IsSgtin).Select(x => x.Sgtin).ToArray();
			var stockIds = items.Where(x => x.Stock != null).Select(x => x.Stock.Id).Distinct().ToArray();
			// The codes of the document's actions, and the codes bound to the lines' stocks: the
			// latter are offered on their lines as codes to confirm.
			var sgtins = await Session(x => x.Query<Sgtin>()
				.Where(y => !y.Hidden && (sgtinIds.Contains(y.Code)
					|| y.StockId != null && stockIds.Contains(y.StockId.Value)))
				.ToList());

			// An action whose code has no Sgtin row gets a null SgtinRef, so later filters on
			// SgtinRef?.State drop it.
			sgtinActions.Each(x => x.SgtinRef = sgtins.FirstOrDefault(s => s.Code == x.Sgtin));

			if (TypeDoc != InventoryDocType.WaybillLine)
			{
				// Transfers and revaluations keep sold codes too; all other types keep only codes
				// in state None.
				if (TypeDoc != InventoryDocType.Displacement && TypeDoc != InventoryDocType.Reassessment) {
					sgtins = sgtins.Where(x => x.State == SgtinState.None).ToList();
					sgtinActions = sgtinActions.Where(x => x.SgtinRef?.State == SgtinState.None).ToList();
				}

				//Разупакованные SGTIN, но не отмеченные в акте разупаковки
				// An opened pack whose lot holds no code of its own: the codes of the source lot are
				// offered on its line, the user confirms the one of the opened pack.
				var noValidUnpacked = items.Where(x => x.Stock != null && x.Stock.Unpacked && x.Stock.UnpackingSource != null
					&& !sgtins.Any(s => s.StockId == x.Stock.Id)).ToList();
				if (noValidUnpacked.Any()) {
					var noValidUnpackedIds = noValidUnpacked.Select(x => x.Stock.UnpackingSource.Id).ToArray();
					var noValidUnpackedSgtins = await Session(x => x.Query<Sgtin>()
						.Where(s => !s.Hidden && s.State == SgtinState.None
							&& s.StockId != null && noValidUnpackedIds.Contains(s.StockId.Value))
						.ToList());
					noValidUnpackedSgtins.Where(s => !sgtins.Any(x => x.Id == s.Id)).Each(s => sgtins.Add(s));
					noValidUnpacked.Each(x => x.IsNotValidUnpacked = true);
				}
			}

			// For a return receipt the actions come from the stored check line codes and are tied
			// to the line that owns the original check line. Codes with no matching line are
			// skipped.
			if (TypeDoc == InventoryDocType.Check && _check?.CheckType == CheckType.CheckReturn) {
				var checkLineSgtins = await Query(x => x.Query<CheckLineSgtin>().ToList());
				foreach (var sgtin in checkLineSgtins)
				{
					var line = items.FirstOrDefault(l =>
						((CheckLine)l.Document).OwnerCheckLine?.Id == sgtin.CheckLine.Id);
					if (line != null)
						sgtinActions.Add(new SgtinAction(sgtin.Sgtin, Doc, line.Document));
				}
			} else {
				// Every code bound to a line's stock (or to the source lot of a not validly
				// unpacked line) that has no action on that line yet gets an unconfirmed one.
				foreach (var (sgtin, line) in sgtins.SelectMany(s => items.Where(l => l.Stock != null
					&& (l.Stock.Id == s.StockId || l.IsNotValidUnpacked && l.Stock.UnpackingSource?.Id == s.StockId))
					.Select(l => (s, l))).ToArray())
				{
					if (sgtinActions.Any(x => x.Sgtin == sgtin.Code && x.DocLineId == line.Document.TmpId))
						continue;
					SgtinAction action = null;
					switch (TypeDoc) {
						case InventoryDocType.WaybillLine:
							action = new SgtinAction(sgtin.Code, line.Document as WaybillLine, false) { Sscc = sgtin.Sscc };
							break;
						case InventoryDocType.Displacement:
							action = new SgtinAction(sgtin.Code, line.Document as DisplacementLine);
							break;
						case InventoryDocType.Writeoff:
							action = new SgtinAction(sgtin.Code, line.Document as WriteoffLine);
							break;
						case InventoryDocType.Return:
							action = new SgtinAction(sgtin.Code, line.Document as ReturnLine);
							break;
						case InventoryDocType.Shipping:
							action = new SgtinAction(sgtin.Code, line.Document as ShippingLine);
							break;
						case InventoryDocType.Reassessment:
							action = new SgtinAction(sgtin.Code, line.Document as ReassessmentLine);
							break;
						case InventoryDocType.Check:
							var checkLine = line.Document as CheckLine;
							// A code goes to the check line that points back to this line through
							// OwnerCheckLine when one exists, otherwise to the line itself.
							var nextCheckLine = checkLine.Doc.Lines.FirstOrDefault(x =>
									x.OwnerCheckLine?.Id == checkLine.Id
								) ?? checkLine;
							action = new SgtinAction(sgtin.Code, nextCheckLine);
							if (nextCheckLine.Sgtins.Any(x => sgtin.Code == x.Sgtin)) {
								action.Confirm();
							}
							break;
						default:
							action = new SgtinAction(sgtin.Code, Doc, line.Document);
							break;
					}

					sgtinActions.Add(action);
				}
			}

			if (TypeDoc == InventoryDocType.Check) {
				// Any code already stored on a check line counts as confirmed, even when its
				// action was built for a different line.
				var confirmed = items.SelectMany(l => ((CheckLine)l.Document).Sgtins.Select(s => s.Sgtin)).Distinct().ToList();
				foreach (var action in sgtinActions) {
					if (confirmed.Contains(action.Sgtin) && !action.Confirmed) {
						action.Confirm();
					}
				}
			}

			// устанавливаем признак "ШК не уникален"
			foreach (var sgtiaction in sgtinActions)
			{
				// A code counts as not unique when two or more actions carry it, e.g. two scans of
				// the same code give both actions the flag. Null codes are never flagged.
				sgtiaction.IsGtinsDouble = sgtinActions.Count(x => x.Sgtin == sgtiaction.Sgtin && sgtiaction.Sgtin != null) > 1;
			}
			foreach (var item in items)
			{
				item.DoubleSgtins = sgtinActions.Any(x => x.DocLineId == item.Id && x.IsGtinsDouble);
			}

			// Single-pack codes are grouped by document line id, SSCC codes by the document id
			// (DeleteSscc, ReloadSgtins); every line gets a group, UpdateCounts reads them all.
			lookup = sgtinActions.GroupBy(x => x.IsSgtin ? x.DocLineId : x.DocId)
				.ToDictionary(x => x.Key, x => x.ToList());
			items.Where(x => !lookup.ContainsKey(x.Id)).Each(x => lookup[x.Id] = new List<SgtinAction>());

			// In strict mode lines with nothing left to confirm are hidden from the list.
			if (_isStrictMarking) {
				items = items.Where(x => x.CountSgtinsNeedConfirmed != 0).ToArray();
			}

			CollectionHelper.Reset(Lines, items);
			// With no lines this is true.
			IsAllConfirm.Value = !Lines.Any(l => !l.Confirmed);
			CurrentLine.Value = items.FirstOrDefault();
			UpdateCounts(CurrentLine.Value);
		}
		
	public virtual async Task Delete()
	{
		if (_readOnly) {
			throw new EndUserException("Форма находится в режиме просмотра, редактирование не допускаются!");
		}

		if (TypeDoc == InventoryDocType.WaybillLine) {
			if ((Doc as Waybill)?.Status == WaybillStatus.Closed) {
				throw new EndUserException($"Удаление КИЗ{(CanScanSscc ? "/SSCC" : "")} не доступно для проведенной накладной");
			}
		}

		var marking = new ScanMarking($"Для удаления КИЗ{(CanScanSscc ? "/SSCC" : "")},", canScanSscc: CanScanSscc);
		await Dialog(marking);
		if (marking.WasCancelled)
			return;
		// A barcode matching the SSCC format is deleted as a pallet code only when pallet scanning
		// is enabled; everything else is treated as an item code.
		if (CanScanSscc && SgtinAction.IsMatchSscc(marking.Barcode)) {
			DeleteSscc(marking.Barcode);
		} else {
			// Будем удалять ШК Код маркировки
			await DeleteSgtin(marking.Barcode);
		}
	}

		private void AssertSscc(string sscc)
		{
			if (TypeDoc != InventoryDocType.WaybillLine) {
				// Третичная упаковка может быть только у накладных
				throw new Exception("Работа с SSCC (кодом третичной упаковки) допускается только для приходных накладных");
			}

			if (!SgtinAction.IsMatchSscc(sscc)) {
				throw new EndUserException($"Код '{sscc}' не является кодом SSCC (кодом третичной упаковки).");
			}
		}

		protected virtual void DeleteSscc(string sscc)
		{
			AssertSscc(sscc);
			sscc = SgtinAction.NormalizeSscc(sscc);

			// Throws if no action was grouped under the document id.
			var doc = lookup[Doc.Id];
			var sscca = doc.FirstOrDefault(x => x.Sscc == sscc && x.Confirmed);
			if (sscca == null) {
				throw new EndUserException($"Отсканированный SSCC (код третичной упаковки) '{sscc}' не найден среди подтвержденных SSCC!");
			}

			if (sscca.IsSendToMarking) {
				throw new EndUserException($"Код SSCC (код третичной упаковки) '{sscc}' был уже отправлен в систему маркировки и удалению не подлежит!");
			}

			// A pallet code waiting to be unpacked cannot be deleted.
			if (sscca.TypeDoc == InventoryDocType.UnpackSscc) {
				throw new EndUserException($"Код SSCC (код третичной упаковки) '{sscc}' ожидает распаковки!");
			}
			// The action is detached and unconfirmed before any removal, so a forward-waybill
			// pallet stays in the lists but unconfirmed.
			sscca.DocLineId = Guid.Empty;
			sscca.Unconfirm();

			if (!sscca.IsForwardWaybill) {
				// Only actions with a persisted id are queued for deletion; new unsaved scans are
				// simply dropped.
				if (sscca.Id != Guid.Empty) {
					_deletedSgtinActions.Add(sscca);
				}
				// это работает только для сканирования СГТИН, не трогает SSCC из ТЧ
				SgtinActions.Remove(sscca);
				doc.Remove(sscca);
			}
			CurrentSgtin.Value = SgtinActions.FirstOrDefault();
			UpdateCounts(null);
		}
	}
}
