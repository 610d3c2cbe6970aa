/*
 * Prints an X report on the device with the login's name written into a device table, restores a
 * fixed name afterwards, and disconnects in every case.
 */
using System;

namespace DrateMex.Net.Client.Models.Inventory
{
	public partial class ShtrihM : IKKM
	{
		public void XReport(App app, Login login)
		{
			dynamic coFf = Create();
			try {
				// When an earlier call failed, lastError is still set, so this call only calls
				// Repeat and returns.
				if (lastError != null) {
					Repeat(coFf);
					return;
				}
				SetXReportOperator(coFf, login.Name);
				CheckErrorCode(coFf, coFf.PrintReportWithoutCleaning());
				CheckErrorCode(coFf, coFf.WaitForPrinting());
				ResetXReportOperator(coFf);
				lastError = null;
			}
			catch(Exception e) {
				// The failure is recorded so that the next call takes the Repeat path.
				lastError = e;
				throw;
			}
			finally {
				coFf.Disconnect();
			}
		}

		private void SetXReportOperator(dynamic dev, string operatorName)
		{
			dev.TableNumber = "2";
			dev.RowNumber = "30";
			dev.FieldNumber = "2";
			dev.ValueOfFieldString = operatorName;
			CheckErrorCode(dev, dev.WriteTable());
		}

		private void ResetXReportOperator(dynamic dev)
		{
			SetXReportOperator(dev, "СИСТ. АДМИН.");
		}
	}
}
