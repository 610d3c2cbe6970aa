/*
 * Recovers an interrupted receipt: only in advanced mode 3 does it reprint the last receipt for a
 * closed check, or resume printing, cancel the open receipt and wait for printing to finish.
 */
using System;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Models.Inventory
{
	public partial class ShtrihM : IKKM
	{
		public bool RepeatIncompleteLastCheck(Check check)
		{
			dynamic ecr = Create();
			try {
				CheckErrorCode(ecr, ecr.GetShortECRStatus());
				if (ecr.ECRAdvancedMode != 3) {
					return false;
				}
				if (check != null && check.KKMStatus == KKMStatus.Closed) {
					RepeatLastCheck();
					return true;
				}

				CheckErrorCode(ecr, ecr.ContinuePrint());
				ecr.CancelCheck();

				CheckErrorCode(ecr, ecr.WaitForPrinting());
				return true;
			}
			catch (Exception e) {
				lastError = e;
				throw;
			}
			finally {
				// Runs on every path, including rethrown errors, so the device is always
				// disconnected.
				ecr.Disconnect();
			}
		}
	}
}
