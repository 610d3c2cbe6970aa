/*
 * Interop layouts and constants for the Win32 Raw Input API and device-interface change
 * broadcasts.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;


namespace RawInputProcessor.Win32
{
	internal struct BroadcastDeviceInterface
	{
		/// <summary>
		/// Must hold the full size of the native structure before it is handed to Windows.
		/// </summary>
		public int dbcc_size;
		public BroadcastDeviceType BroadcastDeviceType;
		/// <summary>
		/// Kept only to hold the native field order; removing it shifts every later offset.
		/// </summary>
		private readonly int dbcc_reserved;
		public Guid dbcc_classguid;
		/// <summary>
		/// A single char marking where the native variable-length name begins in the buffer.
		/// </summary>
		public char dbcc_name;
	}

	internal struct InputData
	{
		public RawInputHeader header;
		public RawData data;
	}

	/// <summary>
	/// All three views overlap at offset 0 like a C union; read only the one matching the header's
	/// device type.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	internal struct RawData
	{
		[FieldOffset(0)]
		internal Rawmouse mouse;
		[FieldOffset(0)]
		internal Rawkeyboard keyboard;
		[FieldOffset(0)]
		internal Rawhid hid;
	}

	// constants found in winuser.h
	internal enum DeviceNotification
	{
		DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000,
		DEVICE_NOTIFY_SERVICE_HANDLE = 0x00000001,
		DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x00000004
	}

	// constants found in winuser.h
	internal enum DataCommand : uint
	{
		RID_HEADER = 0x10000005,
		RID_INPUT = 0x10000003		
	}
}
