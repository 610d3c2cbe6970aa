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

			// Actions passed in at construction are reused instead of re-reading every
			// SgtinAction, so this list can already hold unsaved scans.
			var sgtinActions = _initSgtinActions ?? await Query(x => x.Query<SgtinAction>().ToList());
			var sgtinIds = sgtinActions.Select(x => x.Sgtin).ToArray();
			var stockIds = items.Where(x => x.Stock != null).Select(x => x.Stock.Id).Distinct().ToArray();
			// A code is kept either when it sits in one of the loaded stocks as a printed code
			// outside a pallet or as an unpacked one, or when any of the other conditions holds;
			// those conditions ignore the stock filter.
			var sgtins = await Session(x => x.Query<Sgtin>()
				.Where(y => sgtinIds.Contains(y.Code))
				.Where(y => y.Stock.Id.IsIn(stockIds) && (y.State == SgtinState.Printed && y.ParentSscc == null
					|| y.State == SgtinState.Unpacked)
				// Стикер с третичной упаковки может быть использован для всех накладных пока позиция не проведена
				|| y.Source != null
				|| y.Line != null && y.Line.Id.IsIn(items.Select(i => i.Id).ToArray())
				|| y.State == SgtinState.Accounting
				// Скроем трех и более кратные отсканированные SSCC если они не были подтверждены
				|| y.SourceSscc != null && !sgtinActions.Any(i => i.Id == y.Id)
				|| y.TransferWaybill != null)
				.ToList());

			// Codes in state None or Registered that are free or already bound to this document
			// line.
			var existsSgtins = await Session(session =>
				session.CreateSQLQuery(@"
select code
from Sgtins
where State in ('None', 'Registered') and (LastWaybillLine is null or LastWaybillLine = :line)
  and Code in (:codes)"
				).AddEntity(typeof(Sgtin)).SetParameter("line", Doc.Id).SetParameterList("codes",
					sgtinActions.Select(x => x.Sgtin).ToArray())
				.List<Sgtin>().ToList());

			// An action whose code was not selected above gets a null SgtinRef, so later filters
			// on SgtinRef?.State drop it.
			sgtinActions.Each(x => x.SgtinRef = sgtins.FirstOrDefault(s => s.Code == x.Sgtin));

			if (TypeDoc != InventoryDocType.WaybillLine)
			{
				// Receipts, transfers and revaluations keep codes in every selected state; all
				// other types keep only codes in state None.
				if (TypeDoc != InventoryDocType.WaybillLine && TypeDoc != InventoryDocType.Displacement && TypeDoc != InventoryDocType.Reassessment) {
					sgtins = sgtins.Where(x => x.State == SgtinState.None).ToList();
					sgtinActions = sgtinActions.Where(x => x.SgtinRef?.State == SgtinState.None).ToList();
				}

				//Разупакованные SGTIN, но не отмеченные в акте разупаковки
				var noValidUnpacked = items.Where(x => NoValidUnpacked(x.Stock)).ToList();
				if (TypeDoc != InventoryDocType.WaybillLine && noValidUnpacked.Any()) {
					// Only lines whose stock has an unpacking source contribute ids, but every
					// flagged line is marked as not validly unpacked.
					var noValidUnpackedIds = noValidUnpacked.Where(x => x.Stock.UnpackingSource != null)
						.Select(x => x.Stock.UnpackingSource.Id)
						.ToArray();
					var noValidUnpackedSgtins = await Session(x => x.Query<Sgtin>()
						.Where(s => s.Line != null && s.Line.Id.IsIn(noValidUnpackedIds))
						.ToList());
					noValidUnpackedSgtins.Each(s => sgtins.Add(s));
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
				foreach (var sgtin in sgtins)
				{
					// First throws if no loaded line lists this code, so every selected code must
					// belong to one of the items.
					var line = items.First(l => l.CheckDoc.Lines.Any(ln => ln.Sgtins.Any(s => s.Sgtin == sgtin.Code)));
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

			// Actions are grouped by document line id; DeleteSscc reads the group keyed by the
			// document id.
			lookup = sgtinActions.GroupBy(x => x.DocLineId)
				.ToDictionary(x => x.Key, x => x.ToList());

			items.Each(x => x.Match(lookup));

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
		await Dialog(marking, fullValidate: false);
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
