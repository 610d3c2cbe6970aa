using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DrateMex.Net.Client.Helpers
{
	/// <summary>
	/// Windows calls the device drivers use to load a vendor library from its install folder.
	/// </summary>
	public static partial class WinApi
	{
		[Flags]
		public enum LoadLibraryFlags : uint
		{
			LOAD_LIBRARY_SEARCH_DEFAULT_DIRS = 0x00001000
		}

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hReservedNull, LoadLibraryFlags dwFlags);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern uint GetModuleFileName(IntPtr hModule, StringBuilder lpFilename, int nSize);
	}
}
