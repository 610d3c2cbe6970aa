/*
 * Decides whether a document's marked lines still lack confirmed marking-code scans and, if so,
 * walks the user through the Marking dialog before the document goes ahead. NeedScan and
 * IsNeedScan share one test: a document with an SSCC counts as fully scanned, and otherwise the
 * confirmed SgtinActions are counted per line id and passed to MarkingUtils.CheckSgtinCount with a
 * check mode. The TryScan overloads reload the document, run a Soft check, open the Marking dialog
 * and then run a Hard check that throws EndUserException if lines stay unconfirmed. Write-off and
 * supplier-return documents share a path that can instead let the user post a limited unscanned
 * quantity, returned per line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Inventory;
using Caliburn.Micro;
using Common.Tools;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.Linq.Functions;
using NHibernate.Transform;
using ReactiveUI;
using DrateMex.Net.Client.ViewModels.Parts;

namespace DrateMex.Net.Client.ViewModels.Waybills
{
	public partial class Marking : SlimScreen, IBarcodeRawAware
	{
		/// <summary>
		/// Returns the first line, in GetLines order, that fails the count check, or null when none
		/// fails; Water-category lines and, for supplier returns, lines whose stock is on hold are
		/// never reported.
		/// </summary>
		public static async Task<BaseLine> NeedScan(SlimScreen screen, BaseDoc doc,
			MarkingCheckMode mode)
		{
			// An SSCC anywhere in the document ends the check with null before any line is looked
			// at.
			var hasSscc = await screen.Env.Session(s => SgtinAction.HasSscc(s, doc));
			if (hasSscc)
				return null;

			// Actions are loaded once and counted per line in memory; only confirmed ones count
			// toward a line.
			var sgtinActions = await screen.Env.Session(s => SgtinAction.LoadSgtinActions(s, doc)
				.Where(x => x.Confirmed)
				.ToList());

			// Stays empty for every type but supplier returns, so the on-hold lookup below only
			// matters there.
			var StocksStutusOnHold = new List<Stock>();
			if (doc.GetDocType() == InventoryDocType.ReturnSupplier)
			{
				StocksStutusOnHold = await screen.Env.Session(s => Stock.StocksStutusOnHold(s)
					.ToList());
			}

			var IsOnHold = false;
			foreach (var line in doc.GetLines())
			{
				var confirmed = sgtinActions.Count(x => x.DocLineId == line.Id);
				// Each document type casts the line to its own line class, so these checks rely on
				// every line matching its document's type.
				if (doc.GetDocType() == InventoryDocType.Waybill
					&& ((WaybillLine) line).KatMark == (int)KatMarking.Water)
					continue;
				if (doc.GetDocType() == InventoryDocType.WriteOff
					&& ((WriteoffLine) line).Stock.KatMark == (int)KatMarking.Water)
					continue;
				if (doc.GetDocType() == InventoryDocType.Shipping
					&& ((ShippingLine) line).Stock.KatMark == (int)KatMarking.Water)
					continue;
				if (doc.GetDocType() == InventoryDocType.ReturnSupplier
					&& ((ReturnLine) line).Stock.KatMark == (int)KatMarking.Water)
					continue;
				if (doc.GetDocType() == InventoryDocType.Displacement
					&& ((DisplacementLine) line).Stock.KatMark == (int)KatMarking.Water)
					continue;

				if (doc.GetDocType() == InventoryDocType.ReturnSupplier)
				{
					// Recomputed for each line by matching WaybillLineId, so a held line does not
					// carry its state over to the next line.
					IsOnHold = StocksStutusOnHold.Any(x => x.WaybillLineId == line.WaybillLineId);
				}
				if (line.IsMarking
					&& !MarkingUtils.CheckSgtinCount(line, confirmed, mode)
					&& !IsOnHold)
					return line;
			}

			return null;
		}

		/// <summary>
		/// Unlike NeedScan, this skips no Water or on-hold lines itself; the caller filters
		/// needScanLines beforehand.
		/// </summary>
		public static async Task<bool> IsNeedScan(SlimScreen screen, BaseDoc doc,
			MarkingCheckMode mode, IEnumerable<BaseLine> needScanLines)
		{
			var hasSscc = await screen.Env.Session(s => SgtinAction.HasSscc(s, doc));
			if (hasSscc)
				return false;

			var sgtinActions = await screen.Env.Session(s => SgtinAction.LoadSgtinActions(s, doc)
				.Where(x => x.Confirmed)
				.ToList());

			foreach (var line in needScanLines)
			{
				var confirmed = sgtinActions.Count(x => x.DocLineId == line.Id);
				if (line.IsMarking
					&& !MarkingUtils.CheckSgtinCount(line, confirmed, mode))
					return true;
			}

			return false;
		}

		public static async Task TryScan(SlimScreen screen, BaseDoc doc)
		{
			// Reloaded so the lines and status come from the database rather than from the
			// caller's possibly stale instance.
			doc = await screen.Query(db => BaseDoc.GetDocument(db, doc.GetDocType(), doc.Id));

			// A supplier return with an HsDocumentId skips scanning entirely.
			if (doc.HsDocumentId != null
				&& doc.GetDocType() == InventoryDocType.ReturnSupplier)
				return;

			// Soft decides whether to prompt at all; Hard, after the dialog, decides whether the
			// user may continue.
			var line = await NeedScan(screen, doc, MarkingCheckMode.Soft);
			if (line == null)
				return;

			screen.Manager.Notify($"Внимание! Документ {doc.DisplayName.ToLower()} {doc} содержит "
				+ "маркированные товары, требуется сканирование КИЗ для маркированных товаров, "
				+ "заявленных в документе");

			var vm = new Marking(doc, false);
			await screen.Dialog(vm);

			line = await NeedScan(screen, doc, MarkingCheckMode.Hard);
			if (line != null)
				throw new EndUserException("Требуется подтверждение всех КИЗ (кодов маркировки)");
		}

		/// <summary>
		/// Collects the given lines that fail the Mix check and opens the dialog with them, even
		/// when that list is empty; no hard check follows.
		/// </summary>
		public static async Task TryScan(SlimScreen screen, Inventory2Doc doc,
			IEnumerable<Inventory2Line> needScanLines)
		{
			var hasSscc = await screen.Env.Session(s => SgtinAction.HasSscc(s, doc));
			if (hasSscc)
				return;

			var sgtinActions = await screen.Env.Session(s => SgtinAction.LoadSgtinActions(s, doc)
				.Where(x => x.Confirmed)
				.ToList());

			var mode = MarkingCheckMode.Mix;
			var _needScanLines = new List<Inventory2Line>();

			foreach (var line in needScanLines)
			{
				var confirmed = sgtinActions.Count(x => x.DocLineId == line.Id);
				if (line.IsMarking
					&& !MarkingUtils.CheckSgtinCount(line, confirmed, mode))
					_needScanLines.Add(line);
			}

			// Reloaded only after the lines are chosen, since the dialog needs the current
			// Inventory2Doc.
			doc = await screen.Query(db => BaseDoc.GetDocument(db, InventoryDocType.Inventory2, doc.Id) as Inventory2Doc);
			var vm = new Marking(doc, _needScanLines);
			await screen.Dialog(vm);
		}

		public static Task<Dictionary<BaseLine, uint>> TryScan(SlimScreen screen, WriteoffDoc doc)
		{
			return TryScanReturnOrWriteOff(screen, doc);
		}

		public static Task<Dictionary<BaseLine, uint>> TryScan(SlimScreen screen, ReturnDoc doc)
		{
			return TryScanReturnOrWriteOff(screen, doc);
		}

		/// <summary>
		/// Returns null when nothing more is needed or after scanning passes, or a
		/// line-to-NonScanQuantity map when the user accepts posting without scans; any cancel
		/// throws EndUserException.
		/// </summary>
		private static async Task<Dictionary<BaseLine, uint>> TryScanReturnOrWriteOff(SlimScreen screen, BaseDoc doc)
		{
			doc = await screen.Query(db => BaseDoc.GetDocument(db, doc.GetDocType(), doc.Id));
			var StocksStutusOnHold = new List<Stock>();
			StocksStutusOnHold = await screen.Env.Session(s => Stock.StocksStutusOnHold(s)
				.ToList());

			var needScanStutus = false;
			var needScanLine = await NeedScan(screen, doc, MarkingCheckMode.Soft);
			// The two static flags are set here for other parts of Marking to read;
			// CanPostReturnDoc becomes true only when nothing needs scanning.
			IsOpenedNewWindowMarkingReturnDoc = false;

			if (needScanLine == null)
			{
				CanPostReturnDoc = true;
				return null;
			}
			
			// Only an open return asks for confirmation up front; closed returns and all
			// write-offs go straight on.
			if(doc is ReturnDoc && ((ReturnDoc)doc).Status != DocStatus.Closed
				&& screen.Manager.Question($"Внимание! Документ {doc.DisplayName.ToLower()} {doc} содержит"
					+ " маркированные товары, требуется сканирование КИЗ для маркированных товаров, "
					+ "заявленных в документе, если КИЗы утрачены, повреждены, воспользуйтесь добавлением КИЗ "
					+ "методом исключения на форме Маркировка", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
			{
				throw new EndUserException("Документ не был проведен - действие отменено пользователем.");
			}
			
			var maxQuantityValues = new Dictionary<BaseLine, uint>();
			var requiredConfirmLines = new List<BaseLine>();

			// One session serves every DefineScanQuantity call and is committed once after the
			// loop.
			await using (var s = await screen.Env.SessionAsync())
			{
				var sgtinActions = await SgtinAction.LoadSgtinActions(s, doc)
					.Where(x => x.Confirmed)
					.ToList();

				foreach (var line in doc.GetLines().Where(x => x.IsMarking))
				{
					var confirmed = sgtinActions.Count(x => x.DocLineId == line.Id);
					var stock = line.GetStock();
					await stock.DefineScanQuantity(s);

					// Unconfirmed units: Quantity 10 with 4 confirmed gives q 6; NonScanQuantity 2
					// puts 2 into maxQuantityValues, 0 makes the line required, and 8 allows all 6
					// without a scan.
					var q = line.Quantity - confirmed;

					if (doc.GetDocType() != InventoryDocType.ReturnSupplier)
					{
						if (q > 0 && stock.NonScanQuantity > 0 && q > stock.NonScanQuantity)
							maxQuantityValues.Add(line, stock.NonScanQuantity);
						else if (q > 0 && stock.NonScanQuantity == 0)
							requiredConfirmLines.Add(line);
					}
					else
					{
						// For returns, every line not on hold with q above 0 lands in both
						// collections, so the required-scan branch below always wins.
						needScanStutus = StocksStutusOnHold.Any(x => x.WaybillLineId == line.WaybillLineId);
						if (q > 0
							&& !needScanStutus)
						{
							maxQuantityValues.Add(line, stock.NonScanQuantity);
							requiredConfirmLines.Add(line);
						}
					}
				}
				await s.Commit();
			}

			// Required lines take priority; the limit prompt appears only when no line strictly
			// needs scanning.
			if (requiredConfirmLines.Count > 0)
			{
				// A closed write-off or return is being unposted, so the user is asked to scan
				// instead of notified; No aborts with an empty message.
				if ((doc.GetDocType() == InventoryDocType.WriteOff 
					&& ((WriteoffDoc)doc).Status == DocStatus.Closed)
					|| doc.GetDocType() == InventoryDocType.ReturnSupplier 
					&& ((ReturnDoc)doc).Status == DocStatus.Closed)
				{
					var d = screen.Manager.Question("В документе указаны маркированные товары, для которых не были отсканированы КИЗ при проведении."
						+ "Чтобы распровести документ и вернуть товар на остатки необходимо отсканировать КИЗ."
						+ "Перейти к сканированию?", MessageBoxButton.YesNo);

					if (d == MessageBoxResult.No)
						throw new EndUserException("");
				}
				else
				{
					screen.Manager.Notify($"Внимание! Документ {doc.DisplayName.ToLower()} {doc} содержит "
						+ "маркированные товары, требуется сканирование КИЗ для маркированных товаров, "
						+ "заявленных в документе");
				}
			
				var vm = new Marking(doc, false);
				await screen.Dialog(vm);
			}
			else if (maxQuantityValues.Count > 0)
			{
				var m = maxQuantityValues.Select(x => $"{x.Value} единиц товара \"{x.Key.Product}\"").Implode(", ");
				// Yes opens the Marking dialog, No asks to confirm the limited quantities and
				// returns them, and any other answer aborts.
				var r = screen.Manager.Question($"Без сканирования КИЗ к списанию доступно {m}, если КИЗы утрачены или повреждены, воспользуйтесь ручным вводом или выбором из списка на форме Маркировка.\r\nДа - сканировать (переход на форму Маркировки)\r\nНет - продолжить без сканирования\r\nОтмена - отменить проведение документа.",
					MessageBoxButton.YesNoCancel);

				if (r == MessageBoxResult.No)
				{
					var values = maxQuantityValues.Select(x => $"\"{x.Key.Product}\" - {x.Value} шт").Implode(", ");
					var m1 = screen.Manager.Question("Следующие товары будут списаны в количестве: " + values, MessageBoxButton.OKCancel);
					if (m1 == MessageBoxResult.OK)
						return maxQuantityValues;
					throw new EndUserException("Документ не был проведен - действие отменено пользователем.");
				}

				if (r == MessageBoxResult.Yes)
				{
					var vm = new Marking(doc, false);
					await screen.Dialog(vm);
				}
				else
				{
					throw new EndUserException("Документ не был проведен - действие отменено пользователем.");
				}
			}
			// The final Hard check runs after any dialog and also when neither collection had
			// entries; held return lines are excluded, and returning the limit map earlier skips
			// it.
			var isHardScan = await IsNeedScan(screen, doc, MarkingCheckMode.Hard,
				doc.GetLines().Where(x => doc.GetDocType() != InventoryDocType.ReturnSupplier
					|| !StocksStutusOnHold.Any(y => y.WaybillLineId == x.WaybillLineId)).ToList());
			if (isHardScan)
				throw new EndUserException("Требуется подтверждение всех КИЗ (кодов маркировки)");
			return null;
		}
	}
}
