/*
 * Sends card sale, return and report requests to a bank terminal through a native library loaded
 * at run time, and returns the receipt text. Each public call opens a session with OpenSession,
 * sends one space-separated request through ProcessRequest and releases the session in finally,
 * even when the request throws. The library handle and the config path are static, so locating the
 * library and its config happens once per process and is shared by every instance. Library
 * failures become a TerminalException through RaiseError.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using DrateMex.Net.Client.Config;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using log4net;
using Microsoft.Win32;

namespace DrateMex.Net.Client.Models.Hardware
{
	public class GazprombankTerminal : ITerminal
	{
		public static string config;
		private static IntPtr libraryHandle;

		[DllImport("emvgatessl")]
		public static extern int egGetLastError(int sessionId);
		[DllImport("emvgatessl")]
		public static extern IntPtr egGetErrorDescription(int errorCode);
		[DllImport("emvgatessl")]
		public static extern int egGetVersion();
		[DllImport("emvgatessl")]
		public static extern int egInitInstance(string config);
		[DllImport("emvgatessl")]
		public static extern void egReleaseInstance(int sessionId);
		[DllImport("emvgatessl")]
		public static extern IntPtr egAuthRequest(int sessionId, int procoloId, string request);
		[DllImport("emvgatessl")]
		public static extern IntPtr egGetAuthReceipt(int sessionId);

		public string Process(Check check)
		{
			if (check.PaymentByCard == 0)
				return null;
			var session = OpenSession();
			try {
				// Sale maps to "1" and return to "3"; any other check type throws here, after the
				// session is opened, and finally still releases it.
				var code = check.CheckType == CheckType.SaleBuyer ? "1" : (check.CheckType == CheckType.CheckReturn ? "3" : throw new NotImplementedException());
				// Card amount in kopecks, truncated: 150.505 gives 15050.
				var amount = (int)(check.PaymentByCard * 100);
				// A sale of 150.50 on check 17 gives "01 1 15050 17".
				var request = $"01 {code} {amount} {check.KKMCheckNumber}";
				return ProcessRequest(session, request);
			}
			finally {
				egReleaseInstance(session);
			}
		}

		string ProcessRequest(int sessionId, string request)
		{
			// A zero pointer means the library failed; RaiseError throws, so the lines below only
			// run with a real result.
			var rawResult = egAuthRequest(sessionId, 15, request);
			if (rawResult == IntPtr.Zero)
				RaiseError(sessionId);
			var result = Marshal.PtrToStringAnsi(rawResult);
			var bankCodes = result.Split(' ');
			// The reply must start with an integer before its first space, e.g. "0 ..." passes; a
			// reply shorter than two characters is rejected too.
			if (result.Length < 2 || !int.TryParse(bankCodes[0], out var resultCode)) {
				throw new TerminalException(0, $"Не удалось выполнить операцию с банковским терминалом. Код ошибки {result}.");
			}
			if (!successCodes.Contains(resultCode))
				throw new TerminalException(0, $"Не удалось выполнить операцию с банковским терминалом. Код ошибки {result}.");
			var rawReceipt = egGetAuthReceipt(sessionId);
			if (rawReceipt == IntPtr.Zero)
				RaiseError(sessionId);
			return Marshal.PtrToStringAnsi(rawReceipt);
		}

		/// <summary>
		/// Reply codes accepted as success; any other code throws with the whole reply text.
		/// </summary>
		private static int[] successCodes = new[] { 0, 3, 20, 959 };

		private int OpenSession()
		{
			// The search runs only while no handle is stored: first by bare name in the default
			// directories, then in the directory read from the user's registry value with
			// semicolons trimmed, else in the fixed directory.
			if (libraryHandle == IntPtr.Zero) {
				var dir = @"C:\GCS\EMVGSSL";
				if (libraryHandle == IntPtr.Zero) {
					libraryHandle = WinApi.LoadLibraryEx("emvgatessl",
						IntPtr.Zero, WinApi.LoadLibraryFlags.LOAD_LIBRARY_SEARCH_DEFAULT_DIRS);
				}
				if (libraryHandle == IntPtr.Zero) {
					var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\GCS\emvgatessl");
					var value = key?.GetValue("AddedToCUPath");
					if (value is string s)
						dir = s.Trim(';');
					if (libraryHandle == IntPtr.Zero) {
						libraryHandle = WinApi.LoadLibraryEx(
							Path.Combine(dir, "emvgatessl"),
							IntPtr.Zero, WinApi.LoadLibraryFlags.LOAD_LIBRARY_SEARCH_DEFAULT_DIRS);
					}
				}
				// The parameterless Win32Exception reports the last Win32 error, here that of the
				// failed load.
				if (libraryHandle == IntPtr.Zero)
					throw new Win32Exception();
				var builder = new StringBuilder(Int16.MaxValue);
				// The config path comes from the directory the library was actually loaded from,
				// so emvgate.cfg must sit beside the loaded module.
				WinApi.GetModuleFileName(libraryHandle, builder, builder.Capacity);
				dir = Path.GetDirectoryName(builder.ToString());
				config = Path.Combine(dir, "emvgate.cfg");
			}
			var session = egInitInstance(config);
			// Zero means no session; RaiseError then asks for the last error of session 0 and
			// throws.
			if (session == 0)
				RaiseError(session);
			return session;
		}

		private void RaiseError(int sessionId)
		{
			// Always throws; callers depend on this instead of returning after it.
			var code = egGetLastError(sessionId);
			var rawDescription = egGetErrorDescription(code);
			var description = Marshal.PtrToStringAnsi(rawDescription);
			throw new TerminalException(code, $"Не удалось выполнить операцию с банковским терминалом. Код ошибки {code} - {description}.");
		}

		public string Report()
		{
			var session = OpenSession();
			try {
				// Report request with code 4 and zero amount and check number.
				var request = "01 4 0 0";
				return ProcessRequest(session, request);
			}
			finally {
				egReleaseInstance(session);
			}
		}
	}
}
