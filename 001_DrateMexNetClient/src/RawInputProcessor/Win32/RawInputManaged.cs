using System;
using System.Windows.Interop;
using log4net;
using RawInputProcessor.Win32;

namespace RawInputProcessor.Win32
{
	/// <summary>
	/// Layout must match the native device-list entry: a handle, then the type.
	/// </summary>
	internal struct RawInputDeviceList
	{
		public IntPtr hDevice;	// void *hDevice
		public uint dwType;
	}

	/// <summary>
	/// Command values for GetRawInputDeviceInfo. The 0x20000000 bit in RIDI_DEVICENAME means the
	/// size is a character count.
	/// </summary>
	internal enum RawInputDeviceInfo : uint
	{
		RIDI_DEVICENAME = 0x20000007,	// additional 0x20000000 flag indicates character count
		RIDI_DEVICEINFO = 0x2000000b,
		PREPARSEDDATA = 0x20000005
	}
}
