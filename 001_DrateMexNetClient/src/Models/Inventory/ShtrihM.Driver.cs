/*
 * Creates a late-bound COM printer driver object and turns its result codes into exceptions;
 * GetSerialNumber uses a fresh device per call.
 */
using System;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Hardware.Exceptions;
using NDesk.Options;
using Microsoft.Win32;

namespace DrateMex.Net.Client.Models.Inventory
{
	public partial class ShtrihM : IKKM
	{
		private void CheckErrorCode(dynamic dev, int errorCode)
		{
			// These result codes mean out of paper even when errorCode is zero; otherwise only a
			// nonzero errorCode throws.
			if (dev.ResultCode == 107 || dev.ResultCode == -34 || dev.ResultCode == 80) {
				throw new OutOfPaperException(new KKMException(errorCode, String.Format("Нет бумаги, ошибка {0}: {1}", dev.ResultCode,
					dev.ResultCodeDescription)), this);
			}
			else if (errorCode != 0)
				throw new KKMException(errorCode, String.Format("Не удалось выполнить печать чека, ошибка {0}: {1}", dev.ResultCode,
					dev.ResultCodeDescription));
		}

		public static dynamic Create()
		{
			var driverType = Type.GetTypeFromProgID("AddIn.DrvFR");
			if (driverType == null)
				throw new Exception("Драйвер не установлен");
			dynamic dev = Activator.CreateInstance(driverType);
			// A value of 0 is set to 1 before the parameters load.
			if (dev.SaveSettingsType == 0) {
				dev.SaveSettingsType = 1;
				dev.LoadParams();
			}
			return dev;
		}

		public string GetSerialNumber()
		{
			dynamic dev = Create();
			try {
				return GetSerialNumber(dev);
			}
			finally {
				// Disconnects even when reading the serial number throws.
				dev.Disconnect();
			}
		}
	}
}
