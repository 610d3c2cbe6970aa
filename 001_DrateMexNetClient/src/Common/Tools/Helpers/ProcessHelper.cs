using System.Diagnostics;

namespace Common.Tools.Helpers
{
	public static class ProcessHelper
	{
		// Opens a url or a document with the program the system associates with it.
		public static void Open(string url)
		{
			Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
		}

		public static Process StartProcess(string exe, string arguments)
		{
			return Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false });
		}
	}
}
