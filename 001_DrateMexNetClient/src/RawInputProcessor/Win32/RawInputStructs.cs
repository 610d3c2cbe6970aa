using System;
using System.Runtime.InteropServices;

namespace RawInputProcessor.Win32
{
	// dbch_devicetype of DEV_BROADCAST_HDR (dbt.h).
	internal enum BroadcastDeviceType
	{
		DBT_DEVTYP_OEM = 0,
		DBT_DEVTYP_VOLUME = 2,
		DBT_DEVTYP_PORT = 3,
		DBT_DEVTYP_DEVICEINTERFACE = 5,
		DBT_DEVTYP_HANDLE = 6,
	}

	// RAWINPUTHEADER (winuser.h): dwType is one of the DeviceType constants.
	[StructLayout(LayoutKind.Sequential)]
	internal struct RawInputHeader
	{
		public uint dwType;
		public uint dwSize;
		public IntPtr hDevice;
		public IntPtr wParam;
	}

	// RAWMOUSE: the button flags and data share the union with ulButtons.
	[StructLayout(LayoutKind.Explicit)]
	internal struct Rawmouse
	{
		[FieldOffset(0)]
		public ushort usFlags;
		[FieldOffset(4)]
		public uint ulButtons;
		[FieldOffset(4)]
		public ushort usButtonFlags;
		[FieldOffset(6)]
		public ushort usButtonData;
		[FieldOffset(8)]
		public uint ulRawButtons;
		[FieldOffset(12)]
		public int lLastX;
		[FieldOffset(16)]
		public int lLastY;
		[FieldOffset(20)]
		public uint ulExtraInformation;
	}

	// RAWKEYBOARD: VKey is the virtual key, Message the window message (WM_KEYDOWN, WM_KEYUP...).
	[StructLayout(LayoutKind.Sequential)]
	internal struct Rawkeyboard
	{
		public ushort Makecode;
		public ushort Flags;
		private readonly ushort Reserved;
		public ushort VKey;
		public uint Message;
		public uint ExtraInformation;
	}

	// RAWHID: dwCount reports of dwSizHid bytes follow; bRawData is the first byte.
	[StructLayout(LayoutKind.Sequential)]
	internal struct Rawhid
	{
		public uint dwSizHid;
		public uint dwCount;
		public byte bRawData;
	}
}
