using System;

namespace DrateMex.Net.Client.Models.Inventory
{
	public partial class ShtrihM : IKKM
	{
		/// <summary>
		/// Cash taken today: the cash sales register minus the cash refunds register.
		/// </summary>
		public decimal GetDailySale(Login login)
		{
			dynamic dev = Create();
			try {
				return GetCashRegister(dev, CashDailySell) - GetCashRegister(dev, CashDailySellReturn);
			}
			finally {
				dev.Disconnect();
			}
		}

		private decimal GetCashRegister(dynamic dev, int number)
		{
			dev.RegisterNumber = number;
			CheckErrorCode(dev, dev.GetCashReg());
			return (decimal)dev.ContentsOfCashRegister;
		}

		/// <summary>
		/// Documents the fiscal storage has not yet sent to the fiscal data operator.
		/// </summary>
		public int GetOFDMessageCount()
		{
			dynamic dev = Create();
			try {
				CheckErrorCode(dev, dev.FNGetInfoExchangeStatus());
				return (int)dev.MessageCount;
			}
			finally {
				dev.Disconnect();
			}
		}

		/// <summary>
		/// The driver's own connection settings dialog, owned by the given window.
		/// </summary>
		public void ShowProperties(IntPtr windowHandle)
		{
			dynamic dev = Create();
			try {
				dev.ParentWnd = (int)windowHandle;
				dev.ShowProperties();
			}
			finally {
				dev.Disconnect();
			}
		}

		private string GetSerialNumber(dynamic dev)
		{
			// The full status carries the register's factory number.
			CheckErrorCode(dev, dev.GetECRStatus());
			return (string)dev.SerialNumber;
		}
	}
}
