/*
 * Async service that matches marking codes: SGTINs inside an SSCC, or a waybill line after its
 * GTIN changes; both calls take a CancellationToken.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using log4net;

namespace DrateMex.Net.Client.ViewModels.Waybills.UploadMarking
{
	public interface IUploadMarkingService
	{
		Task<MatchSgtinsByWaybill> MatchSsccSgtins(SgtinAction sscc, string[] sgtins, bool logging, CancellationToken token);
		Task ChangeWaybillLineGtinAndMatch(WaybillLine line, string gtin, SgtinAction[] sgtins,
			CancellationToken token);
	}
}
