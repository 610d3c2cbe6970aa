/*
 * Performs cash deposits, withdrawals and receipt repeats on a fiscal register through a dynamic
 * driver object from Create(). Each call opens its own driver and always disconnects it in
 * finally. A failure is stored in lastError and rethrown, and that stored error changes what later
 * deposits and withdrawals do.
 */
using System;
using log4net;

namespace DrateMex.Net.Client.Models.Inventory
{
	public partial class ShtrihM : IKKM
	{
		private Settings settings;
		/// <summary>
		/// While this is non-null, deposit and withdrawal calls run Repeat instead of their own
		/// operation.
		/// </summary>
		private Exception lastError;
		private static FFD _ffd;
		private const int CashDailySell = 193;
		private const int CashDailySellReturn = 195;

		private ILog log = LogManager.GetLogger(typeof(ShtrihM));

		public ShtrihM(Settings settings)
		{
			this.settings = settings;
		}

		public void RepeatLastCheck()
		{
			dynamic driver = Create();
			try {
				Repeat(driver);
			}
			catch(Exception e) {
				lastError = e;
				throw;
			}
			finally {
				driver.Disconnect();
			}
		}

		public void DepositCash(App app, Login login, decimal amount)
		{
			dynamic driver = Create();
			try {
				// On this path the amount is not used, and lastError stays set after the repeat.
				if (lastError != null) {
					Repeat(driver);
					return;
				}

				// Summ1 is assigned first because CashIncome is called with no arguments.
				driver.Summ1 = amount;
				CheckErrorCode(driver, driver.CashIncome());
				CheckErrorCode(driver, driver.WaitForPrinting());

				lastError = null;
			}
			catch(Exception e) {
				lastError = e;
				throw;
			}
			finally {
				// This runs on success, on failure and on the early return after Repeat.
				driver.Disconnect();
			}
		}

		public void WithdrawalCash(App app, Login login, decimal amount)
		{
			dynamic driver = Create();
			try {
				if (lastError != null) {
					Repeat(driver);
					return;
				}

				driver.Summ1 = amount;
				CheckErrorCode(driver, driver.CashOutcome());
				CheckErrorCode(driver, driver.WaitForPrinting());

				lastError = null;
			}
			catch(Exception e) {
				lastError = e;
				throw;
			}
			finally {
				driver.Disconnect();
			}
		}
	}
}
