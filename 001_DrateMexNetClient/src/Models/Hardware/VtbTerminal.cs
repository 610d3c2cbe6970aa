/*
 * Drives a card terminal through a native ITPos object: each public call makes sure the library is
 * loaded, creates an object, sets parameters, runs one command and reads the slip from cheq.out in
 * the exchange directory, deleting the object in finally. The library handle and exchange
 * directory are static and come from the machine registry with fallbacks, resolved once per
 * process. Nonzero driver results become a TerminalException, with the driver's text message added
 * when it has one.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using log4net;
using Microsoft.Win32;

namespace DrateMex.Net.Client.Models.Hardware
{
	public class VtbTerminal : ITerminal
	{
		private static IntPtr libraryHandle;
		private static string exchangeDir;

		[DllImport("Arccom.dll")]
		public static extern IntPtr CreateITPos();
		[DllImport("Arccom.dll")]
		public static extern IntPtr DeleteITPos(IntPtr pClassNameObject);
		[DllImport("Arccom.dll")]
		public static extern int ITPosSet(IntPtr pClassNameObject, byte[] key, byte[] value, int len);
		[DllImport("Arccom.dll")]
		public static extern int ITPosGet(IntPtr pClassNameObject, byte[] key, byte[] value, int len);
		[DllImport("Arccom.dll")]
		public static extern int ITPosRun(IntPtr pClassNameObject, int cmd);

		// Driver commands: sale, return, totals reconciliation (the terminal's daily report).
		private const int SaleCommand = 1;
		private const int ReturnCommand = 3;
		private const int ReportCommand = 7;

		/// <summary>
		/// Card part of the check in kopecks, truncated; no card part, no call. The slip text comes back.
		/// </summary>
		public string Process(Check check)
		{
			if (check.PaymentByCard == 0)
				return null;
			// Every check type other than a return is sent as a sale.
			var command = check.CheckType == CheckType.CheckReturn ? ReturnCommand : SaleCommand;
			var terminalHandle = Init();
			try {
				// The buffer is used only to read the error text if the command fails.
				var buffer = new byte[4096];
				SetValue(terminalHandle, "amount", ((long)(check.PaymentByCard * 100)).ToString());
				// A fixed currency code goes with every sale and return.
				SetValue(terminalHandle, "currency", "643");
				RunCmd(terminalHandle, buffer, command);
				// Runs only after the command succeeds; a missing cheq.out surfaces as the file
				// read exception.
				return ReadResponse();
			}
			finally {
				DeleteITPos(terminalHandle);
			}
		}

		private static void SetValue(IntPtr terminalHandle, string name, string value)
		{
			// Key and value are sent as ASCII bytes; the length passed is that of the value only.
			var bytes = Encoding.ASCII.GetBytes(value);
			CheckError(ITPosSet(terminalHandle, Encoding.ASCII.GetBytes(name), bytes, bytes.Length));
		}

		public string Report()
		{
			var terminalHandle = Init();
			try {
				RunCmd(terminalHandle, new byte[4096], ReportCommand);
				return ReadResponse();
			}
			finally {
				DeleteITPos(terminalHandle);
			}
		}

		private static void CheckError(int resultCode)
		{
			// Any nonzero result from setting a value throws with that code.
			if (resultCode != 0) {
				throw new TerminalException(resultCode, $"Не удалось выполнить операцию с банковским терминалом. Код ошибки {resultCode}.");
			}
		}

		private static void RunCmd(IntPtr terminalHandle, byte[] buffer, int cmd)
		{
			var result = ITPosRun(terminalHandle, cmd);
			if (result != 0) {
				var message = $"{result}";
				// The driver's error text is optional: "5" becomes "5 - text" only when
				// text_message is non-empty.
				var text = GetValue(terminalHandle, buffer, "text_message");
				if (text != null)
					message = $"{result} - {text}";
				throw new TerminalException(result, $"Не удалось выполнить операцию с банковским терминалом. Код ошибки {message}.");
			}
		}

		private IntPtr Init()
		{
			// The registry lookup and load run only while no handle is stored; the load result is
			// not checked here, so a failed load is retried on the next call.
			if (libraryHandle == IntPtr.Zero) {
				string path = null;
				string installDir = null;
				var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Arcom\ArcCom Auth Library");
				if (key != null) {
					installDir = key.GetValue("InstallDir") as string;
					// Read even when absent; a null value falls back to the install directory
					// below.
					exchangeDir = key.GetValue("ExchangePath") as string;
					path = key.GetValue("LocationPath") as string;
				}
				if (installDir == null) {
					installDir = @"C:\Arcus2\";
				}
				if (exchangeDir == null) {
					exchangeDir = installDir;
				}
				if (path == null) {
					// With the default install directory this yields C:\Arcus2\dll\arccom.dll.
					path = Path.Combine(installDir, "dll", "arccom.dll");
				}

				// Loading by full path first lets the later Arccom.dll imports bind to this
				// already loaded module.
				libraryHandle = WinApi.LoadLibraryEx(path,
					IntPtr.Zero, WinApi.LoadLibraryFlags.LOAD_LIBRARY_SEARCH_DEFAULT_DIRS);
			}
			var terminalHandle = CreateITPos();
			// A zero object pointer throws with code 0.
			if (terminalHandle == IntPtr.Zero)
				throw new TerminalException(0, "Не удалось инициализировать драйвер терминала.");
			return terminalHandle;
		}

		private static string GetValue(IntPtr terminalHandle, byte[] buffer, string name)
		{
			string value = null;
			// The driver's return value is used as the byte count; zero or less yields null.
			var length = ITPosGet(terminalHandle, Encoding.ASCII.GetBytes(name), buffer, buffer.Length);
			if (length > 0) {
				value = Encoding.GetEncoding(1251)
					.GetString(buffer, 0, length);
				//очищаем буфер
				for (int i = 0; i < length; i++) {
					// Zeroing the bytes read keeps leftovers out of later reads into the same
					// buffer.
					buffer[i] = 0;
				}
			}
			return value;
		}

		string ReadResponse()
		{
			// The whole slip file is decoded as code page 1251.
			return File.ReadAllText(Path.Combine(exchangeDir, "cheq.out"), Encoding.GetEncoding(1251));
		}
	}
}
