/*
 * Loads the marking-code actions recorded for one stock item in an inventory document and shows
 * them in a dialog. Load first finds the document line that references the stock, picking the line
 * table by document type. It then fetches the visible actions for that document and line, and
 * attaches to each action its matching Sgtin record. The dialog reports cancellation unless OK is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.Inventory;
using Common.Tools;
using NHibernate;
using Stock = DrateMex.Net.Client.Models.Inventory.Stock;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	public class DocSgtins : SlimScreen
	{
		private Guid _DocId;
		private InventoryDocType _DocType;

		public DocSgtins(Guid docId, InventoryDocType docType, Stock stock, string docDescription)
		{
			// Starts as cancelled, so closing the dialog any way other than OK reads as a cancel.
			WasCancelled = true;
			DisplayName = "Список КИЗ";
			_DocId = docId;
			_DocType = docType;
			Stock = stock;
			DocDescription = docDescription;
		}

		public Stock Stock { get; set; }
		public NotifyValue<List<SgtinAction>> SgtinActions { get; set; }
		public string DocDescription { get; set; }
		public bool WasCancelled { get; private set; }

		public override async Task Load()
		{
			// Without a stock there is no line to look up, so nothing is loaded.
			if (Stock == null)
				return;

			Guid? lineId = null;
			if (_DocType == InventoryDocType.Waybill) {
				var id = await Query(s => s.Query<WaybillLine>()
					.Where(i => i.Waybill.Id == _DocId && i.Stock.Id == Stock.Id)
					.Select(i => i.Id)
					.FirstOrDefault());
				lineId = id;
			}
			else if (_DocType == InventoryDocType.DisplacementWaybill) {
				// Displacement lines match when the stock is either the source or the destination.
				var id = await Query(s => s.Query<DisplacementLine>()
					.Where(i => i.Doc.Id == _DocId && (i.SrcStock.Id == Stock.Id || i.DstStock.Id == Stock.Id))
					.Select(i => i.Id)
					.FirstOrDefault());
				lineId = id;
			}
			else if (_DocType == InventoryDocType.WriteoffAct) {
				var id = await Query(s => s.Query<WriteoffLine>()
					.Where(i => i.Doc.Id == _DocId && i.Stock.Id == Stock.Id)
					.Select(i => i.Id)
					.FirstOrDefault());
				lineId = id;
			}
			else if (_DocType == InventoryDocType.Reclamation) {
				var id = await Query(s => s.Query<ReturnLine>()
					.Where(i => i.Doc.Id == _DocId && i.Stock.Id == Stock.Id)
					.Select(i => i.Id)
					.FirstOrDefault());
				lineId = id;
			}
			else if (_DocType == InventoryDocType.DirectShipping) {
				var id = await Query(s => s.Query<ShippingLine>()
					.Where(i => i.Doc.Id == _DocId && i.Stock.Id == Stock.Id)
					.Select(i => i.Id)
					.FirstOrDefault());
				lineId = id;
			}

			// For document types not listed above, lineId stays null and no actions are loaded.
			if (lineId == null)
				return;

			// For a waybill, actions carrying an Sscc are included even when their DocLineId
			// points to another line.
			var sgtinActions = await Query(s => s.Query<SgtinAction>()
				.Where(x =>
					!x.Hidden
					&& x.DocId == _DocId
					&& (
						x.DocLineId == lineId
						|| _DocType == InventoryDocType.Waybill && x.Sscc != null)
				)
				.ToList());
			var sgtinIds = sgtinActions.Select(x => x.Sgtin).ToArray();
			// Hidden codes are skipped, and all needed codes come back in one query.
			var sgtins = await Query(s => s.Query<Sgtin>().Where(x => !x.Hidden && sgtinIds.Contains(x.Code)).ToList());
			// An action whose code has no visible Sgtin gets a null SgtinRef.
			sgtinActions.Each(x => x.SgtinRef = sgtins.Where(i => i.Code == x.Sgtin).FirstOrDefault());
			SgtinActions.Value = sgtinActions;
		}

		public void OK()
		{
			WasCancelled = false;
			TryClose();
		}
	}
}
