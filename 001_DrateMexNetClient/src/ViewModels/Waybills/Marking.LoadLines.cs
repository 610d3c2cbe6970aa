/*
 * Builds the marking lines for each kind of inventory document and recomputes per-line SGTIN
 * counts and the confirm, delete and lost-code flags from them. Each Load method turns a
 * document's rows into MarkingLine objects, most by passing a query to Query. LoadDisplacement and
 * LoadCheck map their rows inline, and LoadReturn first fills lookup with the return's SGTIN
 * actions grouped by line id. UpdateCounts writes counts onto Lines, sets IsAllConfirm and
 * IsWarning, then calls RefreshAfterConfirmed, which ends by rebuilding the current line's SGTIN
 * commands through RefreshSgtinsCurrentLine.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using DrateMex.Contract;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Inventory;
using Caliburn.Micro;
using Common.NHibernate;
using Common.Tools;
using NHibernate;
using NHibernate.Linq;
using DrateMex.Net.Client.Models.Print;
using Newtonsoft.Json;
using NHibernate.Exceptions;
using ReactiveUI;
using Address = DrateMex.Net.Client.Models.Address;
using Process = System.Diagnostics.Process;
using System.Windows.Controls;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Models.Commands;
using Common.Tools.Calendar;

namespace DrateMex.Net.Client.ViewModels.Waybills
{
	public partial class Marking : SlimScreen, IBarcodeRawAware
	{
		/// <summary>
		/// With a line given, only that line's confirmed count is taken, from SgtinActions; without
		/// one, every line's confirmed count is recomputed from AllSgtins.
		/// </summary>
		async void UpdateCounts(MarkingLine line = null)
		{
			if (line != null)
				line.CountSgtins = SgtinActions.Count(c => c.IsSgtin && c.Confirmed && c.DocLineId == line.Id);
			else
				Lines.Each(x => x.CountSgtins = AllSgtins.Count(c => c.IsSgtin && c.Confirmed && c.DocLineId == x.Id));

			// AllCountSgtins counts every SGTIN of the line, confirmed or not, and is refreshed
			// for all lines in both cases.
			Lines.Each(x => x.AllCountSgtins = AllSgtins.Count(c => c.IsSgtin && c.DocLineId == x.Id));

			// A waybill whose every line has as many confirmed SGTINs as its quantity is judged
			// per SGTIN through lookup; any other case follows each line's Confirmed flag.
			if (TypeDoc == InventoryDocType.Waybill && Lines.All(l => l.Quantity == l.CountSgtins))
			{
				/// Проверка - если у нас есть акт выбытия, но не все маркируемые препараты были 
				/// проконтролированы (не сверены со сгтинами в акте выбытия), то удаляем лишние сгтины из акта 
				/// и обновляем нужные. Все также позволяем подтвердить, когда все активы были подтверждены, иные 
				/// активы удалены и проконтролированы. 
				var updateSgtinActionDoubles = await CheckDubleSgtinActionsAndDelete();
				// When the duplicate check reports a change, the method stops here, so
				// IsAllConfirm, IsWarning and the refresh below stay as they were.
				if (updateSgtinActionDoubles) return;
				IsAllConfirm.Value = Lines.All(l => lookup[l.Id].Where(x => x.IsSgtin).All(x => x.Confirmed));
			}
			else IsAllConfirm.Value = !Lines.Any(l => !l.Confirmed);

			if (TypeDoc == InventoryDocType.WaybillReturn)
			{
				CanPostReturnDoc = true;
				foreach (var markingLine in Lines)// так как мы теперь с upd работаем иначе, через простую сверку маркированных товаров. Приходится искать тут.
				{
					// Expected count of codes: quantity 10 with multiplicity 5 expects 2, while
					// multiplicity 1 or less expects the quantity itself.
					var lambdaMultiplicity = markingLine.Multiplicy > 1 ? markingLine.Quantity / markingLine.Multiplicy : markingLine.Quantity;
					// A line blocks posting only when its confirmed count differs from both the
					// expected count and the total count; expected 2, confirmed 1, total 2 does
					// not block.
					if (lambdaMultiplicity != markingLine.CountSgtins && markingLine.CountSgtins != markingLine.AllCountSgtins)
					{
						CanPostReturnDoc = false;
					}
				}
				// The new-window flag suppresses confirmation for one pass only, since it is
				// cleared right after.
				if (CanPostReturnDoc && !IsOpenedNewWindowMarkingReturnDoc) IsAllConfirm.Value = true;
				IsOpenedNewWindowMarkingReturnDoc = false;
			}

			// Returns and Inventory documents never show the warning.
			IsWarning.Value = !IsAllConfirm.Value && TypeDoc != InventoryDocType.WaybillReturn && TypeDoc != InventoryDocType.Inventory;
			RefreshAfterConfirmed();
		}

		void RefreshAfterConfirmed()
		{
			// Deletion needs at least one confirmed SGTIN not yet sent to marking and is never
			// allowed for Inventory2.
			CanDelete.Value = !_readOnly && TypeDoc != InventoryDocType.Inventory2
				&& AllSgtins.Any(l => l.Confirmed && !l.IsSendToMarking);
			CanLostSgtin.Value = !_readOnly && CanInputLostSgtins
				&& AllSgtins.Any(l => !l.Confirmed)
				&& Lines.Any(l => !l.Confirmed);
			RefreshSgtinsCurrentLine();
		}

		void RefreshSgtinsCurrentLine()
        {
			// Both flags take one value: editable, lost-code input allowed, a current line that is
			// unconfirmed, and at least one unconfirmed SGTIN action.
			CanExceptLostSgtin.Value = CanLostSgtinFromList.Value = !_readOnly && CanInputLostSgtins && CurrentLine.Value is {Confirmed: false} &&
				SgtinActions.Any(l => l.IsSgtin && !l.Confirmed);

			// Each unconfirmed SGTIN becomes a command that passes its codes to
			// BarcodeScannedAsync as if scanned.
			SgtinsAvailableForCurrentLine.Reset(GetSgtinsCurrentLine().Select(x =>
				new NamedCommand(x.Sgtin,
						() => BarcodeScannedAsync(x.Sgtin, x.RawSgtin),
						CanLostSgtinFromList)));
			
        }

		private List<SgtinAction> GetSgtinsCurrentLine()
		{
			// When the flag set just above is false the list comes back empty, which clears the
			// commands.
			if(CanExceptLostSgtin)
            {
				return SgtinActions.Where(x => x.IsSgtin && !x.Confirmed).ToList();
            }
			return new List<SgtinAction> { };
		}

		public async Task<MarkingLine[]> LoadWaybill()
		{
			var result = await Query(QueryWaybillLines);
			return result;
		}

		public async Task<MarkingLine[]> LoadDisplacement()
		{
			// Only lines where either stock has a GTIN and either stock is not Unmarket are
			// loaded.
			var document = await Query(s => s.Query<DisplacementLine>()
				.Fetch(x => x.Doc)
				.ThenFetch(x => x.Address)
				.Fetch(x => x.SrcStock)
				.Fetch(x => x.DstStock)
				.Where(x => x.Doc.Id == Doc.Id
					&& (x.DstStock.Gtin != null || x.SrcStock.Gtin != null)
					&& (x.DstStock.KatMark != (int)KatMarking.Unmarket || x.SrcStock.KatMark != (int)KatMarking.Unmarket))
				.OrderBy(x => x.Product)
				.ToArray());
			return document.Select(x =>
			{
				var stock = x.SrcStock;
				// A copy of the destination stock carrying the source id stands in, so Gtin and
				// Unit still come from a stock.
				if (!NHibernateUtil.IsInitialized(stock))
				{
					//несрочное перемещение не содержит информацию об источнике
					stock = x.DstStock.Clone();
					stock.Id = x.SrcStock.Id;
				}

				// Vat is retail cost times the Nds percent, rounded to two places, with missing
				// values as zero: cost 110 and Nds 10 give 11.00.
				return new MarkingLine {
					Id = x.Id,
					Product = x.Product,
					Producer = x.Producer,
					SerialNumber = x.SerialNumber,
					Gtin = stock.Gtin,
					TypeDoc = TypeDoc,
					Document = x,
					Stock = stock,
					Exp = x.Exp,
					Unit = stock.Unit,
					Cost = x.RetailCost,
					Quantity = (int)x.Quantity,
					Multiplicy = x.Multiplicity,
					IsPosted = x.Doc.Status == DisplacementDocStatus.Posted,
					Vat = decimal.Round((x.RetailCost ?? 0) * (decimal) (x.Nds ?? 0) / 100, 2),
				};
			}).ToArray();
		}

		public async Task<MarkingLine[]> LoadWriteoff()
		{
			var document = await Query(GetWriteOffLines);
			return document;
		}

		public async Task<MarkingLine[]> LoadReturn()
		{
			var actions = await Query(s => s.Query<SgtinAction>()
				.Where(x => x.TypeDoc == InventoryDocType.WaybillReturn && x.DocId == Doc.Id)
				.ToArray());
			// lookup must hold the return's actions before the lines load, because UpdateCounts
			// reads it per line id.
			lookup.AddEach(actions.GroupBy(x => x.DocLineId).ToDictionary(x => x.Key, x => x.ToList()));
			var document = await Query(GetReturnLines);
			return document;
		}

		public async Task<MarkingLine[]> LoadReassessment()
		{
			var document = await Query(ReassessmentLines);
			return document;
		}

		public async Task<MarkingLine[]> LoadShipping()
		{
			var document = await Query(ShippingLines);
			return document;
		}

		public MarkingLine[] LoadCheck()
		{
			// Reads lines of _check already in memory without a query; ids come from TmpId and
			// nothing counts as posted.
			return _check.Lines.Where(x => x.IsMarking && x.Stock.KatMark != (int)KatMarking.Unmarket)
				.Select(x => new MarkingLine {
					Id = x.TmpId,
					Product = x.Product,
					Producer = x.Producer,
					SerialNumber = x.SerialNumber,
					Gtin = x.Stock.Gtin,
					TypeDoc = TypeDoc,
					Document = x,
					Stock = x.Stock,
					Exp = x.Exp,
					Unit = x.Stock.Unit,
					Cost = x.RetailCost,
					Quantity = (int)x.Quantity,
					Multiplicy = x.Multiplicity,
					IsPosted = false,
					Vat = decimal.Round((x.RetailCost ?? 0) * (decimal) (x.Nds ?? 0) / 100, 2),
				})
				.ToArray();
		}

		public async Task<MarkingLine[]> LoadUnpack()
		{
			var document = await Query(LoadUnpackingLine);
			return document;
		}

		public async Task<MarkingLine[]> LoadInventory2Doc()
		{
			var document = await Query(LoadInventory2Line);
			return document;
		}
	}
}
