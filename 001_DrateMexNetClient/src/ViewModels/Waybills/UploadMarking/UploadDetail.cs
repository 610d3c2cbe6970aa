/*
 * Summarises marking codes for one waybill or stock line, or for a single SSCC. From a shared
 * SgtinAction array it keeps the line's codes and splits them into codes confirmed for the given
 * request and codes already sent. It then stores both counts.
 */
using System;
using System.Linq;
using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.ViewModels.Waybills.UploadMarking
{
	public class UploadDetail : BaseNotify
	{
		private UploadDetail(Guid id, Guid? requestId, SgtinAction[] sgtins)
		{
			// Guid.Empty is treated as no request, so it matches codes whose request id is null.
			requestId = requestId == Guid.Empty ? null : requestId;
			// SSCC codes are kept for every line regardless of DocLineId; OrderBy on IsSgtin puts
			// SSCC codes (false) before SGTINs.
			var _sgtins = sgtins.Where(x => x.IsSscc || x.DocLineId == id).OrderBy(x => x.IsSgtin).ToArray();

			// Request702Id takes precedence over RequestId when set. SGTINs of a repack document
			// are left out.
			Sgtins = _sgtins.Where(x => x.Confirmed && ((x.Request702Id ?? x.RequestId) == requestId)
				&& (x.TypeDoc != InventoryDocType.RePackDoc || !x.IsSgtin)).ToArray();
			// Since && binds tighter than ||, a code counts as sent when it has a RequestId, or is
			// a repack-document SGTIN.
			SendedSgtins = _sgtins.Where(x => x.RequestId != null || x.TypeDoc == InventoryDocType.RePackDoc && x.IsSgtin).ToArray();
			CountSgtins = Sgtins.Length;
			CountSendedSgtins = SendedSgtins.Length;
		}

		public UploadDetail(SgtinAction sscc)
		{
			// Only an SSCC of a repack document is accepted; anything else throws.
			if (sscc.IsSgtin || sscc.TypeDoc != InventoryDocType.RePackDoc) {
				throw new Exception("Допускается только код SSCC для документа распаковки SSCC");
			}

			this.Id = sscc.Id;
			this.Quantity = 1;
			this.Sgtins = new [] { sscc };
			this.SendedSgtins = new SgtinAction[0];
			this.CountSgtins = Sgtins.Length;
			this.CountSendedSgtins = SendedSgtins.Length;
		}

		public UploadDetail(WaybillLine line, Guid? requestId, SgtinAction[] sgtins)
			: this(line.Id, requestId, sgtins)
		{
			Id = line.Id;
			Producer = line.Producer;
			Product = line.Product;
			// The int cast truncates, so a quantity of 2.7 becomes 2.
			Quantity = (int)line.Quantity;

		}
		public UploadDetail(BaseStock line, Guid? requestId, SgtinAction[] sgtins)
			: this(line.Id, requestId, sgtins)
		{
			Id = line.Id;
			Producer = line.Producer;
			Product = line.Product;
			Quantity = (int)line.Quantity;
		}

		public Guid Id { get; set; }
		public string Product { get; set; }
		public string Producer { get; set; }
		public int Quantity { get; set; }
		public int CountSgtins { get; set; }
		public int CountSendedSgtins { get; set; }
		public SgtinAction[] Sgtins { get; set; }
		public SgtinAction[] SendedSgtins { get; set; }
	}
}
