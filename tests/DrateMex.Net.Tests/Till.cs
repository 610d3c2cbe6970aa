using System;
using Caliburn.Micro;
using DrateMex.Net.Client;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels;
using DrateMex.Net.Client.ViewModels.Inventory;
using Common.Tools;
using App = DrateMex.Net.Client.Models.App;

namespace DrateMex.Net.Tests
{
	// Checks closed by the till's own code, for the report tests' data.
	internal static class Till
	{
		// The till of the app and login signed in, on the emulated devices; its constructor asks for a window manager (none here).
		public static Frontend Open(Env env, App app, Login login)
		{
			(env.App.Value, env.Login.Value, env.Config.EmulateDevices) = (app, login, true);
			var getInstance = IoC.GetInstance;
			IoC.GetInstance = (type, key) => null;
			var till = new Frontend();
			IoC.GetInstance = getInstance;
			return till;
		}

		// A check as the till makes it (a CheckLine(stock, quantity) a lot, at the lots' address), what the cashier adds (setup), closed.
		public static Check Close(this Frontend till, DateTime at, CheckType type, Action<Check> setup, params (Stock stock, uint quantity)[] lines)
		{
			var check = new Check { Address = lines[0].stock.Address, Date = at, CheckType = type, Clerk = till.Login.Name };
			foreach (var (stock, quantity) in lines)
				check.Lines.Add(new CheckLine(stock, quantity) { Doc = check });
			setup?.Invoke(check);
			check.UpdateStat(true);
			return till.CloseAt(check, at);
		}

		// Paid in cash as Checkout takes it, then the till's own CloseCheck (register, check, lines, stock, cards) dated at.
		public static Check CloseAt(this Frontend till, Check check, DateTime at)
		{
			Checkout.ApplyPayment(check, Checkout.AmountToPay(check), 0);
			SystemTime2.Now = () => at;
			try {
				till.CloseCheck(check).Wait();
			}
			finally {
				SystemTime2.Now = () => DateTime.Now;
			}
			return check;
		}
	}
}
