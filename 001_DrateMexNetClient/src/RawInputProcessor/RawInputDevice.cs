/*
 * Raw input device kinds, matching the RIM_TYPE values 0 to 2, and capture modes.
 */
using System.Runtime.CompilerServices;
using RawInputProcessor.Win32;

namespace RawInputProcessor
{
	public enum RawDeviceType
	{
		Mouse = 0,
		Keyboard = 1,
		Hid = 2
	}

	public enum RawInputCaptureMode
	{
		Foreground = 0,
		ForegroundAndBackground = 1
	}
}
