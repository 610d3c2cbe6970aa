/*
 * Finds every document that refers to a scanned marking code (SGTIN) and lets the user open one of
 * them. Load first queries SgtinAction records for the code and stops with a user-facing error if
 * there are none. It then groups the matched action line ids by document type and loads the lines
 * of each type, fetching their document and address with them. All of them are flattened into one
 * list of ShowSgtinBaseDocItem rows. The current selection drives CanOpen, and Open marks the
 * dialog as confirmed, closes it and asks the shell to open the chosen document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using Common.Tools;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// Implements ICancelable. WasCancelled starts true, and inside this class only Open sets it to
	/// false, so callers can tell a real choice from a plain close.
	/// </summary>
	public class ShowSgtinDoc : SlimScreen, ICancelable
	{
		/// <summary>
		/// When true, a record also matches if its stored code, read from index 14 onward, equals
		/// the entered value. For example, a stored "AAAAAAAAAAAAAAXYZ" matches the input "XYZ". An
		/// exact match of the whole code always counts.
		/// </summary>
		private bool _isPartOfSgtin;

		public ShowSgtinDoc(string sgtin, bool isPartOfSgtin)
		{
			// Set before anything else so that closing the dialog by any route other than Open
			// reports a cancellation.
			WasCancelled = true;
			Sgtin.Value = sgtin;
			_isPartOfSgtin = isPartOfSgtin;

			DisplayName = "Найденные документы по КИЗ";

			// Pushes every selection change into CanOpen, so it is true exactly while a row is
			// selected. Open relies on this guard.
			CurrentItem.Select(x => x != null)
				.Subscribe(CanOpen);
		}

		public virtual NotifyValue<string> Sgtin { get; set; }
		/// <summary>
		/// Filled only by Load. Rows follow the order of the type blocks in Load, not any date
		/// order.
		/// </summary>
		public virtual NotifyValue<IList<ShowSgtinBaseDocItem>> Items { get; set; }
		public virtual NotifyValue<ShowSgtinBaseDocItem> CurrentItem { get; set; }
		public virtual NotifyValue<bool> CanOpen { get; set; }
		public virtual bool WasCancelled { get; private set; }

		/// <summary>
		/// Uses two session calls. The first call materialises the matching actions, and the second
		/// call turns their line ids into display rows, one block per document type.
		/// </summary>
		public override async Task Load()
		{
			// The suffix test is combined with _isPartOfSgtin inside the query, so with the flag
			// off only exact codes match. ToList materialises the actions so that the second
			// session can filter them in memory.
			var sgtinActions = await Session(s => s.Query<SgtinAction>()
				.Where(x => (_isPartOfSgtin && x.Sgtin.Substring(14) == Sgtin.Value) || (x.Sgtin == Sgtin.Value)).ToList());

			// With no actions Load throws and Items keeps its previous value. The closed-inventory
			// search further down is then skipped too, even if a check line would match.
			if (!sgtinActions.Any())
				throw new EndUserException($"Отсканированный КИЗ (код маркировки) '{Sgtin}' не зарегистрирован в программе!");

			Items.Value = await Session(s =>
			{
				var result = new List<ShowSgtinBaseDocItem>();
				// Waybill and mutual-settlement actions both point at WaybillLine ids, so they are
				// loaded together. Distinct drops repeated ids. An id with no matching line simply
				// yields no row.
				var waybillLineIds = sgtinActions.Where(x => x.TypeDoc == InventoryDocType.WayBill || x.TypeDoc == InventoryDocType.MutualSettlements)
					.Select(x => x.DocLineId).Distinct().ToArray();
				// Fetch and ThenFetch load the waybill and its address in the same query, because
				// each row reads Waybill.Address.NameExt.
				var waybillLines = s.Query<WaybillLine>()
					.Where(x => waybillLineIds.Contains(x.Id))
					.Fetch(x => x.Waybill)
					.ThenFetch(x => x.Address).ToArray();

				// An empty id array yields no lines, so this check only skips an empty loop. The
				// same holds for every block below.
				if (waybillLines.Any())
				{
					foreach (var line in waybillLines)
					{
						result.Add(new ShowSgtinBaseDocItem
						{

							AddressName = line.Waybill.Address.NameExt,
							Date = line.Waybill.Date,
							DisplayName = line.Waybill.DisplayName,
							NumberDoc = line.Waybill.NumberDoc,
							Barcode = line.Barcode,
							CatalogName = line.Product,
							BaseDocId = line.Waybill.Id,
							Producer = line.Producer,
							SerialNumber = line.SerialNumber,
							DocType = line.Waybill.GetDocType()
						});
					}
				}

				// Displacement actions are resolved the same way against DisplacementLine, reading
				// the header through Doc instead of Waybill.
				var displacementLineIds = sgtinActions.Where(x => x.TypeDoc == InventoryDocType.DisplacementDoc)
					.Select(x => x.DocLineId).Distinct().ToArray();
				var displacementLines = s.Query<DisplacementLine>()
					.Where(x => displacementLineIds.Contains(x.Id))
					.Fetch(x => x.Doc)
					.ThenFetch(x => x.Address).ToArray();

				if (displacementLines.Any())
				{
					foreach (var line in displacementLines)
					{
						result.Add(new ShowSgtinBaseDocItem
						{

							AddressName = line.Doc.Address.NameExt,
							Date = line.Doc.Date,
							DisplayName = line.Doc.DisplayName,
							NumberDoc = line.Doc.NumberDoc,
							Barcode = line.Barcode,
							CatalogName = line.Product,
							BaseDocId = line.Doc.Id,
							Producer = line.Producer,
							SerialNumber = line.SerialNumber,
							DocType = line.Doc.GetDocType()
						});
					}
				}

				// Writeoff actions are resolved against WriteoffLine.
				var writeoffLineIds = sgtinActions.Where(x => x.TypeDoc == InventoryDocType.Writeoff)
					.Select(x => x.DocLineId).Distinct().ToArray();
				var writeoffLines = s.Query<WriteoffLine>()
					.Where(x => writeoffLineIds.Contains(x.Id))
					.Fetch(x => x.Doc)
					.ThenFetch(x => x.Address).ToArray();

				if (writeoffLines.Any())
				{
					foreach (var line in writeoffLines)
					{
						result.Add(new ShowSgtinBaseDocItem
						{

							AddressName = line.Doc.Address.NameExt,
							Date = line.Doc.Date,
							DisplayName = line.Doc.DisplayName,
							NumberDoc = line.Doc.NumberDoc,
							Barcode = line.Barcode,
							CatalogName = line.Product,
							BaseDocId = line.Doc.Id,
							Producer = line.Producer,
							SerialNumber = line.SerialNumber,
							DocType = line.Doc.GetDocType()
						});
					}
				}

				// Return actions are resolved against ReturnLine.
				var returnLineIds = sgtinActions.Where(x => x.TypeDoc == InventoryDocType.Return)
					.Select(x => x.DocLineId).Distinct().ToArray();
				var returnLines = s.Query<ReturnLine>()
					.Where(x => returnLineIds.Contains(x.Id))
					.Fetch(x => x.Doc)
					.ThenFetch(x => x.Address).ToArray();

				if (returnLines.Any())
				{
					foreach (var line in returnLines)
					{
						result.Add(new ShowSgtinBaseDocItem
						{

							AddressName = line.Doc.Address.NameExt,
							Date = line.Doc.Date,
							DisplayName = line.Doc.DisplayName,
							NumberDoc = line.Doc.NumberDoc,
							Barcode = line.Barcode,
							CatalogName = line.Product,
							BaseDocId = line.Doc.Id,
							Producer = line.Producer,
							SerialNumber = line.SerialNumber,
							DocType = line.Doc.GetDocType()
						});
					}
				}

				// Shipping actions are resolved against ShippingLine.
				var shippingLineIds = sgtinActions.Where(x => x.TypeDoc == InventoryDocType.Shipping)
					.Select(x => x.DocLineId).Distinct().ToArray();
				var shippingLines = s.Query<ShippingLine>()
					.Where(x => shippingLineIds.Contains(x.Id))
					.Fetch(x => x.Doc)
					.ThenFetch(x => x.Address).ToArray();

				if (shippingLines.Any())
				{
					foreach (var line in shippingLines)
					{
						result.Add(new ShowSgtinBaseDocItem
						{

							AddressName = line.Doc.Address.NameExt,
							Date = line.Doc.Date,
							DisplayName = line.Doc.DisplayName,
							NumberDoc = line.Doc.NumberDoc,
							Barcode = line.Barcode,
							CatalogName = line.Product,
							BaseDocId = line.Doc.Id,
							Producer = line.Producer,
							SerialNumber = line.SerialNumber,
							DocType = line.Doc.GetDocType()
						});
					}
				}

				// Unpacking actions are resolved against UnpackingLine.
				var unpackLineIds = sgtinActions.Where(x => x.TypeDoc == InventoryDocType.Unpacking)
					.Select(x => x.DocLineId).Distinct().ToArray();
				var unpackLines = s.Query<UnpackingLine>()
					.Where(x => unpackLineIds.Contains(x.Id))
					.Fetch(x => x.Doc)
					.ThenFetch(x => x.Address).ToArray();

				if (unpackLines.Any())
				{
					foreach (var line in unpackLines)
					{
						result.Add(new ShowSgtinBaseDocItem
						{

							AddressName = line.Doc.Address.NameExt,
							Date = line.Doc.Date,
							DisplayName = line.Doc.DisplayName,
							NumberDoc = line.Doc.NumberDoc,
							Barcode = line.Barcode,
							CatalogName = line.Product,
							BaseDocId = line.Doc.Id,
							Producer = line.Producer,
							SerialNumber = line.SerialNumber,
							DocType = line.Doc.GetDocType()
						});
					}
				}

				// Inventory checks are not found through SgtinAction. CheckLineSgtin rows are
				// matched directly by code, with the same exact-or-suffix rule, and only for
				// checks that are closed and not hidden. Product data comes from the related
				// CheckLine, while the header comes from Check.
				var inventoryLines = s.Query<CheckLineSgtin>()
					.Fetch(x => x.Check)
					.ThenFetch(x => x.Address)
					.Where(x => x.Check.Status == CheckStatus.Closed && !x.Check.Hidden && ((_isPartOfSgtin && x.Sgtin.Substring(14) == Sgtin.Value) || (x.Sgtin == Sgtin.Value)))
					.Distinct().ToArray();

				if (inventoryLines.Any())
				{
					foreach (var line in inventoryLines)
					{
						result.Add(new ShowSgtinBaseDocItem
						{

							AddressName = line.Check.Address.NameExt,
							Date = line.Check.Date,
							DisplayName = line.Check.DisplayName,
							NumberDoc = line.Check.NumberDoc,
							Barcode = line.CheckLine.Barcode,
							CatalogName = line.CheckLine.Product,
							BaseDocId = line.Check.Id,
							Producer = line.CheckLine.Producer,
							SerialNumber = line.CheckLine.SerialNumber,
							DocType = line.Check.GetDocType()
						});
					}
				}

				// Reassessment actions are resolved against ReassessmentLine.
				var reassesmentLineIds = sgtinActions.Where(x => x.TypeDoc == InventoryDocType.Reassessment)
					.Select(x => x.DocLineId).Distinct().ToArray();
				var reassesmentLines = s.Query<ReassessmentLine>()
					.Where(x => reassesmentLineIds.Contains(x.Id))
					.Fetch(x => x.Doc)
					.ThenFetch(x => x.Address).ToArray();

				if (reassesmentLines.Any())
				{
					foreach (var line in reassesmentLines)
					{
						result.Add(new ShowSgtinBaseDocItem
						{

							AddressName = line.Doc.Address.NameExt,
							Date = line.Doc.Date,
							DisplayName = line.Doc.DisplayName,
							NumberDoc = line.Doc.NumberDoc,
							Barcode = line.Barcode,
							CatalogName = line.Product,
							BaseDocId = line.Doc.Id,
							Producer = line.Producer,
							SerialNumber = line.SerialNumber,
							DocType = line.Doc.GetDocType()
						});
					}
				}

				// Inventory2 actions are resolved against Inventory2Line.
				var inventory2LineIds = sgtinActions.Where(x => x.TypeDoc == InventoryDocType.Inventory2)
					.Select(x => x.DocLineId).Distinct().ToArray();
				var inventoryLines2 = s.Query<Inventory2Line>()
					.Where(x => inventory2LineIds.Contains(x.Id))
					.Fetch(x => x.Doc)
					.ThenFetch(x => x.Address).ToArray();

				if (inventoryLines2.Any())
				{
					foreach (var line in inventoryLines2)
					{
						result.Add(new ShowSgtinBaseDocItem
						{

							AddressName = line.Doc.Address.NameExt,
							Date = line.Doc.Date,
							DisplayName = line.Doc.DisplayName,
							NumberDoc = line.Doc.NumberDoc,
							Barcode = line.Barcode,
							CatalogName = line.Product,
							BaseDocId = line.Doc.Id,
							Producer = line.Producer,
							SerialNumber = line.SerialNumber,
							DocType = line.Doc.GetDocType()
						});
					}
				}

				// Quarantine actions are resolved against QuarantineLine.
				var quarantineLineIds = sgtinActions.Where(x => x.TypeDoc == InventoryDocType.QuarantineDoc)
					.Select(x => x.DocLineId).Distinct().ToArray();
				var quarantineLine = s.Query<QuarantineLine>()
					.Where(x => quarantineLineIds.Contains(x.Id))
					.Fetch(x => x.Doc)
					.ThenFetch(x => x.Address).ToArray();

				if (quarantineLine.Any())
				{
					foreach (var line in quarantineLine)
					{
						result.Add(new ShowSgtinBaseDocItem
						{

							AddressName = line.Doc.Address.NameExt,
							Date = line.Doc.Date,
							DisplayName = line.Doc.DisplayName,
							NumberDoc = line.Doc.NumberDoc,
							Barcode = line.Barcode,
							CatalogName = line.Product,
							BaseDocId = line.Doc.Id,
							Producer = line.Producer,
							SerialNumber = line.SerialNumber,
							DocType = line.Doc.GetDocType()
						});
					}
				}

				// WriteoffByInventory2 actions also point at Inventory2Line ids. If one line has
				// actions of both types, it appears twice: once from the Inventory2 block above
				// and once here.
				var writeoffByInventoryLineIds = sgtinActions.Where(x => x.TypeDoc == InventoryDocType.WriteoffByInventory2)
					.Select(x => x.DocLineId).Distinct().ToArray();
				var writeoffByInventory2Lines = s.Query<Inventory2Line>()
					.Where(x => writeoffByInventoryLineIds.Contains(x.Id))
					.Fetch(x => x.Doc)
					.ThenFetch(x => x.Address).ToArray();

				if (writeoffByInventory2Lines.Any())
				{
					foreach (var line in writeoffByInventory2Lines)
					{
						result.Add(new ShowSgtinBaseDocItem
						{

							AddressName = line.Doc.Address.NameExt,
							Date = line.Doc.Date,
							DisplayName = "Списание на основе инвентаризации",
							NumberDoc = line.Doc.NumberDoc,
							Barcode = line.Barcode,
							CatalogName = line.Product,
							BaseDocId = line.Doc.Id,
							Producer = line.Producer,
							SerialNumber = line.SerialNumber,
							DocType = line.Doc.GetDocType()
						});
					}
				}

				// Can be empty even though actions were found, if none of their line ids exist in
				// the tables queried above. The dialog then shows no rows.
				return result;
			});
		}

		/// <summary>
		/// Confirms the selected row. It returns at once if nothing is selected.
		/// </summary>
		public void Open()
		{
			if (!CanOpen)
				return;

			// Cleared before TryClose so that anything reacting to the close already sees a
			// confirmed result.
			WasCancelled = false;

			TryClose();
			// Reads CurrentItem after closing, which relies on the selection still being set.
			// BaseDocId and DocType together identify the header document to open, not the line.
			Shell.OpenDoc(CurrentItem.Value.BaseDocId, CurrentItem.Value.DocType);
		}
	}
}
