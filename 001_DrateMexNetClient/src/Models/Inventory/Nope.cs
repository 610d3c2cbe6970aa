/*
 * Implements IKKM with members that do nothing and return fixed values: null serial number, zero
 * OFD messages and daily sale, last FD number 1. Check only marks the check printed and is virtual
 * so a subclass can replace it.
 */
using System;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.ViewModels.Inventory.Cashbox;
using log4net;

namespace DrateMex.Net.Client.Models.Inventory
{
	public class Nope : IKKM
	{
		public void DepositCash(App app, Login login, decimal amount)
		{ }

		public void WithdrawalCash(App app, Login login, decimal amount)
		{ }

		public void ZReport(App app, Login login)
		{ }

		public void XReport(App app, Login login)
		{ }

		public virtual void Check(App app, Login login, Check check, Action<ProgressInfo> infoStep)
		{
			//эмуляция
			check.KKMStatus = KKMStatus.Printed;
		}

		public void PrintDoc(string value)
		{ }

		public string GetSerialNumber()
		{
			return null;
		}

		public void ShowProperties(IntPtr windowHandle)
		{ }

		public int GetOFDMessageCount()
		{
			return 0;
		}

		public void RepeatLastCheck()
		{ }

		/// <summary>
		/// Reports success without touching the check.
		/// </summary>
		public bool RepeatIncompleteLastCheck(Check check)
		{
			return true;
		}

		public decimal GetDailySale(Login login)
		{
			return 0.0M;
		}

		/// <summary>
		/// Fixed value, not read from any device.
		/// </summary>
		public uint GetLastFdNumber()
		{
			return 1;
		}
	}
}
