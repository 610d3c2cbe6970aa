namespace RawInputProcessor.Win32
{
	// constants found in winuser.h
	internal static class DeviceType
	{
		/// <summary>
		/// Values match the RIM_TYPE constants used in RAWINPUTDEVICELIST.dwType.
		/// </summary>
		public const int RimTypemouse = 0,
			RimTypekeyboard = 1,
			RimTypeHid = 2;
	}
}
