using System;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.HonestSign;

namespace DrateMex.Net.Client.Models.Inventory
{
	public partial class Stock
	{
		/// <summary>
		/// Whole units of the lot that carry no scanned code (after DefineScanQuantity): the part that may leave
		/// without scanning.
		/// </summary>
		public virtual uint NonScanQuantity => (uint)Math.Max(0, Math.Floor(Quantity) - ScanQuantity);

		/// <summary>
		/// Undoes WaitConfirmSgtin for count units (never below zero); the log is for the caller to save with the lot.
		/// </summary>
		public virtual StockLog CancelWaitSgtin(int count)
		{
			WaitConfirmSgtinQuantity = Math.Max(0, WaitConfirmSgtinQuantity - count);
			IsNew = true;
			return new StockLog(Id, nameof(WaitConfirmSgtinQuantity), WaitConfirmSgtinQuantity);
		}

		/// <summary>
		/// Checks that a scanned code may be taken from this lot: its GTIN is the lot's (when the lot has one) and
		/// it is not bound to another lot.
		/// </summary>
		public virtual async Task ValidateSgtin(ISessionAsync session, string sgtin)
		{
			if (!string.IsNullOrEmpty(Gtin) && sgtin.Substring(0, 14) != Gtin)
				throw new EndUserException($"КИЗ (код маркировки) '{sgtin}' не соответствует коду Gtin '{Gtin}' товарного остатка");
			var id = Id;
			if (await session.Query<Sgtin>().Any(x => x.Code == sgtin && !x.Hidden && x.StockId != null && x.StockId != id))
				throw new EndUserException($"КИЗ (код маркировки) '{sgtin}' числится за другим товарным остатком");
		}
	}
}
