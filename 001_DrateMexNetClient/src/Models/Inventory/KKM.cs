/*
 * Contract for a fiscal register device: cash deposit and withdrawal, X and Z reports, checks,
 * printing and device queries, plus a status enum.
 */
using System;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory.Cashbox;

namespace DrateMex.Net.Client.Models.Inventory {
	public interface IKKM {
		void DepositCash(App app, Login login, decimal amount);
		void WithdrawalCash(App app, Login login, decimal amount);
		void ZReport(App app, Login login);
		void XReport(App app, Login login);
		/// <summary>
		/// infoStep defaults to null, so callers may omit progress reporting.
		/// </summary>
		void Check(App app, Login login, Check check, Action<ProgressInfo> infoStep = null);
		void PrintDoc(string value);
		string GetSerialNumber();
		void ShowProperties(IntPtr windowHandle);
		int GetOFDMessageCount();
		void RepeatLastCheck();
		bool RepeatIncompleteLastCheck(Check check);
		decimal GetDailySale(Login login);
		uint GetLastFdNumber();
	}

	/// <summary>
	/// Statuses in implicit order from None (0) to Closed (4).
	/// </summary>
	public enum KKMStatus {
		None,
		Commited,
		Printed,
		Payed,
		Closed
	}
}
