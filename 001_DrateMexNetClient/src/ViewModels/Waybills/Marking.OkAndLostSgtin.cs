/*
 * Removes confirmed marking codes from a scan session, saves or drops the session when the screen
 * closes, and feeds codes typed by hand or picked by exclusion into the normal scan path.
 * DeleteSgtin checks that a code may be unconfirmed, then updates SgtinActions, the per-line
 * lookup keyed by line Id, and any unpacking line linked to the current one. OK writes lookup
 * back: check documents get their line code lists rebuilt, other documents register unpackings and
 * then save every action. LostSgtin and ExceptLostSgtin end in BarcodeScannedAsync, the same path
 * a scanner uses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using Caliburn.Micro;
using Common.Tools;
using ReactiveUI;
using NHibernate.Linq;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Inventory;
using DrateMex.Net.Client.Models.HonestSign;
using System.Windows;
using NHibernate;

namespace DrateMex.Net.Client.ViewModels.Waybills
{
	public partial class Marking : SlimScreen, IBarcodeRawAware
	{
		protected virtual async Task DeleteSgtin(string sgtin)
		{
			// Only confirmed actions qualify, so scanning a code that is unknown or already
			// unconfirmed throws instead of doing nothing.
			var sgtinAction = AllSgtins.FirstOrDefault(x => x.Sgtin == sgtin
				&& x.Confirmed
			);
			if (sgtinAction == null) {
				throw new EndUserException($"Отсканированный КИЗ (код маркировки) '{sgtin}' не найден среди подтвержденных КИЗ!");
			}
			// The line is selected before the sent-to-marking check, so the grid shows the owning
			// line even when that check throws.
			CurrentLine.Value = Lines.First(x => x.Id == sgtinAction.DocLineId);
			if (sgtinAction.IsSendToMarking) {
				throw new EndUserException($"КИЗ (код маркировки) '{sgtin}' был уже отправлен в систему маркировки и удалению не подлежит!");
			}
			if (TypeDoc == InventoryDocType.WaybillLine) {
				// Looks for the same code in any other document. That use blocks deletion unless a
				// visible return action for the code points to a return line whose waybill line is
				// still visible.
				var existItem = await Query(s => s.Query<SgtinAction>().FirstOrDefault(x => x.Sgtin == sgtinAction.Sgtin
					&& x.DocId != Doc.Id));
				if (existItem != null) {
					var doc = await Query(s => BaseDoc.GetDocument(s, existItem.TypeDoc, existItem.DocId));
					var sgtinActionreturn = await Query(s => s.Query<SgtinAction>().FirstOrDefault(x => x.Sgtin == sgtin
						&& x.TypeDoc == InventoryDocType.Return
						&& !x.Hidden));
					var isWaybillLinesReturn = false;
					if (sgtinActionreturn != null) {
						var returnLines = await Query(s => s.Query<Models.Inventory.ReturnLine>().FirstOrDefault(x => x.Id == sgtinActionreturn.DocLineId));
						if (returnLines != null) {
							isWaybillLinesReturn = await Query(s => s.Query<WaybillLine>().Any(x => !x.Hidden && x.Id == returnLines.WaybillLineId));
						}
					}
					if (doc != null && doc.Id != Doc.Id && isWaybillLinesReturn == false)
						throw new EndUserException($"КИЗ (код маркировки) '{sgtin}' был использован в документе {doc.DisplayName} '{doc.NumberDoc} от {doc.Date}'");
				}

				// Collects the sale checks that a closed return check has taken this code back
				// from.
				var returnCheckIds = await Query(s => s.Query<Models.Inventory.CheckLineSgtin>()
					.Where(x => x.Check.CheckType == CheckType.CheckReturn
						&& x.Sgtin == sgtin
						&& x.Check.Status == CheckStatus.Closed
					)
					.Select(x => x.Check.OwnerCheck.Id)
					.ToArray());
				// A closed sale of the code blocks deletion unless its check is in that list. A
				// code sold on check A and then returned against A may be removed; one sold on A
				// and never returned may not.
				var sale = await Query(s => s.Query<CheckLineSgtin>()
					.Fetch(x => x.CheckLine)
					.Fetch(x => x.Check)
					.FirstOrDefault(x => x.Check.CheckType == CheckType.SaleBuyer
						&& x.Check.Status == CheckStatus.Closed
						&& x.Sgtin == sgtin
						&& !returnCheckIds.Contains(x.Check.Id)));
				if (sale != null) {
					throw new EndUserException($"КИЗ (код маркировки) '{sgtin}' был использован при продаже '{sale.Check.NumberDoc} от {sale.Check.Date}'!");
				}
			}
			// For reverse acceptance the action leaves the session entirely. An already stored one
			// (non-empty Id) is kept in _deletedSgtinActions so OK saves its unconfirmed state; an
			// unsaved one is simply dropped.
			sgtinAction.Unconfirm();
			if (CurrentLine.Value.TypeDoc == InventoryDocType.WaybillLine
				&& ((WaybillLine)(object)CurrentLine.Value.Document).AcceptType == AcceptType.Reverse
			) {
				if (sgtinAction.Id != Guid.Empty) {
					_deletedSgtinActions.Add(sgtinAction);
				}
				SgtinActions.Remove(sgtinAction);
				lookup[CurrentLine.Value.Id].Remove(sgtinAction);
			}
			// On an unpacked line, the other visible codes of the source lot get new actions on
			// this line, and the removed code is added to the source lot's line if that line is
			// shown.
			if (CurrentLine.Value.IsNotValidUnpacked) {
				var parentStockId = CurrentLine.Value.Stock.UnpackingSource.Id;
				var sgtins = await Session(s => s.Query<Sgtin>()
					.Where(x => x.StockId == parentStockId && x.Code != sgtin && !x.Hidden)
					.ToList()
				);
				sgtins.Each(x => {
					var action = new SgtinAction(x.Code, sgtinAction);
					SgtinActions.Add(action);
					lookup[CurrentLine.Value.Id].Add(action);
				});
				var parentLine = Lines.FirstOrDefault(x => x.Stock.Id == parentStockId);
				if(parentLine != null)
					lookup[parentLine.Id].Add(new SgtinAction(sgtin, sgtinAction));
			}
			else {
				// Otherwise, an unpacked line whose source is this line's stock receives the
				// removed code.
				var parentLine = Lines.FirstOrDefault(x => x.IsNotValidUnpacked
					&& x.Stock.UnpackingSource.Id == CurrentLine.Value.Stock.Id);
				if (parentLine != null)
					lookup[parentLine.Id].Add(new SgtinAction(sgtin, sgtinAction));
			}

			UpdateCounts(CurrentLine.Value);
			CurrentSgtin.Value = SgtinActions.FirstOrDefault();
		}

		public void CloseWithoutSave()
		{
			// Answering yes sets the flag that makes OnDeactivate skip the automatic save.
			if (Confirm("Отсканированные КИЗ не сохранятся. Продолжить без сохранения?")) {
				IsCloseWithoutConfirm = true;
				TryClose();
			}
		}

		protected override void OnDeactivate(bool close)
		{
			// The tasks are not awaited, hence the suppressed warning; closing saves through OK,
			// while other exits from a waybill line only run the duplicate check.
			if (close && !_readOnly && !IsCloseWithoutConfirm) {
#pragma warning disable CS4014
				OK().LogResult();
			}
			else if(TypeDoc == InventoryDocType.WaybillLine)
				CheckDubleSgtinActionsAndDelete().LogResult();
#pragma warning restore CS4014
			base.OnDeactivate(close);
		}

		public async Task OK()
		{
			if (_readOnly)
				return;

			if (TypeDoc == InventoryDocType.WaybillLine)
				await CheckDubleSgtinActionsAndDelete();

			// An on-hold stock saves nothing here; the deleted actions are stored in lookup under
			// a fresh random key.
			if (TypeDoc == InventoryDocType.WaybillLine
				&& _stock != null
				&& _stock.Status == StockStatus.OnHold
			) {
				lookup.Add(Guid.NewGuid(), _deletedSgtinActions);
				return;
			}

			if (TypeDoc == InventoryDocType.Check) {
				lookup.Each(x => {
					// Check lines are matched to lookup entries by TmpId, not by Id.
					var line = _check.Lines.FirstOrDefault(l => l.TmpId == x.Key);
					if (line != null) {
						// Raw scanner values are saved before the list is cleared, one per code,
						// taking the first if a code repeats.
						var sgtinRawsDictionary = line.Sgtins
							.Where(a => a.RawSgtin != null)
							.GroupBy(b => b.Sgtin)
							.ToDictionary(d => d.Key, e => e.First());

						line.Sgtins.Clear();
						var sgtins = x.Value;
						sgtins.Where(f => f.RawSgtin == null)
							.Each(g => {
								if (sgtinRawsDictionary.TryGetValue(g.Sgtin, out var sgtin)) {
									g.RawSgtin = sgtin.RawSgtin;
								}
							});
						
						sgtins.Where(s => s.Confirmed)
							.Each(s => line.Sgtins.Add(new CheckLineSgtin(s.Sgtin, s.RawSgtin, line)));
						
						// Unpacked stock confirms the full line quantity; otherwise the count of
						// confirmed codes, so 3 confirmed codes on a line of 5 give 3.
						line.ConfirmedQuantity = (uint)(line.Stock.Unpacked ? line.Quantity : line.Sgtins.Count());
					}
				});
				return;
			}

			// An unpacked line with at least one confirmed code has its unpacking registered
			// first: its first confirmed code, the code of the opened pack, moves from the source
			// lot to the lot of single units, and the unpacking line that made that lot records it.
			var registerUnpack = Lines.Where(x => x.IsNotValidUnpacked &&
					lookup[x.Id].Any(a => a.Confirmed))
				.Select(x => new { Line = x, sgtin = lookup[x.Id].First(a => a.Confirmed)})
				.ToList();
			if (registerUnpack.Any()) {
				await Session(s => {
					registerUnpack.Each(x => {
						var stock = x.Line.Stock;
						Sgtin.MoveBind(s, new[] { x.sgtin.Sgtin }, stock.UnpackingSource.Id, stock.Id);
						var unpackingLine = s.Query<UnpackingLine>().FirstOrDefault(l => l.DstStock.Id == stock.Id);
						// Skips creating the unpacking action when a visible one for this code and
						// line already exists, so repeated saves add no duplicates.
						if (unpackingLine != null && !s.Query<SgtinAction>().Any(a => !a.Hidden
							&& a.DocLineId == unpackingLine.Id && a.Sgtin == x.sgtin.Sgtin))
							new SgtinAction(x.sgtin.Sgtin, unpackingLine).Save(s);
					});
				});
			}

			// Deleted actions are saved first because they are no longer in AllSgtins.
			await Session(s => {
				if (_deletedSgtinActions.Any())
					_deletedSgtinActions.Each(x => x.Save(s));

				AllSgtins.Each(x => x.Save(s));
			});
		}

		public virtual async Task LostSgtin()
		{
			if (_readOnly) {
				throw new EndUserException("Форма находится в режиме просмотра, редактирование не допускаются!");
			}

			if (!CanInputLostSgtins) {
				throw new EndUserException("Ввод Киза вручную доступен только для документа Списания");
			}

			// The validator compares the part of each code from its fifteenth character on, so the
			// user types only that tail; returning null accepts the input.
			EnterBarcodeManually enterSgtin = new EnterBarcodeManually(code => {
				if (AllSgtins.Any(x => x.Sgtin?.Substring(14) == code))
					return null;
				return $"КИЗ (код маркировки) {code} не найден среди списка КИЗ";
			}, false);

			await Dialog(enterSgtin, false, false);
			if (enterSgtin.WasCancelled) {
				return;
			}
			// If several codes share the typed tail, the first one is used.
			var sgtin = AllSgtins
				.Where(x => x.Sgtin?.Substring(14) == enterSgtin.Barcode)
				.FirstOrDefault();
			if (sgtin == null)
				throw new EndUserException($"КИЗ (код маркировки) {enterSgtin.Barcode} не найден среди списка КИЗ");

			// The full stored code is passed as both the code and its raw value, so it goes
			// through the same checks as a real scan.
			await BarcodeScannedAsync(sgtin.Sgtin, sgtin.Sgtin);
		}

		public virtual async Task ExceptLostSgtin()
		{
			if (_readOnly) {
				throw new EndUserException("Форма находится в режиме просмотра, редактирование не допускаются!");
			}

			if (!CanInputLostSgtins) {
				throw new EndUserException("Ввод Киза методом исключения доступен только для документа Списания");
			}

			var allsgtins = GetSgtinsCurrentLine();
			if (!allsgtins.Any())
				return;

			// The dialog gets the current line's codes and how many of them still need
			// confirmation.
			EnterSgtinsExept enterSgtin = new EnterSgtinsExept(allsgtins, CurrentLine.Value.CountSgtinsNeedConfirmed);

			await Dialog(enterSgtin, false, true);

			// Every code left unmarked in the dialog is passed to BarcodeScannedAsync one at a
			// time, in list order.
			List<string> sgtins = enterSgtin.GetSgtinsNoScanned();

			foreach (var sgtin in sgtins) {
				await BarcodeScannedAsync(sgtin, sgtin);
			}
		}
	}
}
