/*
 * Closes a session by printing a report on a dynamically created device and waiting for it to
 * finish. A failure is kept in lastError, so the next call goes to Repeat instead of starting
 * over.
 */
using System;

namespace DrateMex.Net.Client.Models.Inventory
{
    //http://download.shtrih-m.ru/Drivers/Russian/ShtrihDrv6.2.130.zip
    public partial class ShtrihM : IKKM
    {
        public void ZReport(App app, Login login)
        {
            dynamic dev = Create();
            try
            {
                // After an earlier failure, this call only runs Repeat and returns.
                if (lastError != null) {
                    Repeat(dev);
                    return;
                }
                BeginReport(dev, login);

                CheckErrorCode(dev, dev.PrintReportWithCleaning());
                CheckErrorCode(dev, dev.WaitForPrinting());

                lastError = null;
            } catch (Exception e) {
                // Recorded before rethrowing so the next call takes the Repeat path.
                lastError = e;
                throw;
            } finally {
                // Runs on every path, the early return included.
                dev.Disconnect();
            }
        }

        private void BeginReport(dynamic dev, Login login)
        {
            CheckErrorCode(dev, dev.FNGetStatus());
            // FNGetStatus refreshes FNCurrentDocument, and a nonzero value is cancelled before the
            // session close begins.
            if (dev.FNCurrentDocument != 0) {
                CheckErrorCode(dev, dev.FNCancelDocument());
            }
            CheckErrorCode(dev, dev.FNBeginCloseSession());
            SetLoginAttributes(login, dev);
        }
    }
}
