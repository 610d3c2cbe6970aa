using System;
using DrateMex.Net.Client.Models.Hardware;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// Picks the cash desk's devices from the settings: the fiscal register by Settings.CheckPrintingType, the bank
	/// terminal by Settings.TerminalType. With Config.EmulateDevices every chosen device is the program's own emulator
	/// (the register's fault comes from LocalSettings.DebugKKMFault, the terminal's from DebugTerminalFault).
	/// </summary>
	public static class Devices
	{
		public static IKKM CreateKKM(Settings settings, LocalSettings local, Config.Config config)
		{
			if (settings.CheckPrintingType == CheckPrintingType.None)
				return new Nope();
			if (config?.EmulateDevices == true) {
				Emulator.Instance.Fault = local?.DebugKKMFault == true
					? new KKMException(0, "Ошибка ККМ (эмулятор)")
					: null;
				return Emulator.Instance;
			}
			switch (settings.CheckPrintingType) {
				case CheckPrintingType.ShtrihKKM:
					return new ShtrihM(settings);
				case CheckPrintingType.AtolKKMv10:
					return new Atolv10(settings);
				default:
					throw new EndUserException($"Неизвестный тип ККМ {settings.CheckPrintingType}");
			}
		}

		/// <summary>
		/// Null when the desk has no bank terminal: card payments are then taken without one.
		/// </summary>
		public static ITerminal CreateTerminal(Settings settings, LocalSettings local, Config.Config config)
		{
			if (settings.TerminalType == BankTerminalType.None)
				return null;
			if (config?.EmulateDevices == true)
				return new TerminalEmulator(local ?? new LocalSettings());
			switch (settings.TerminalType) {
				case BankTerminalType.Gazprombank:
					return new GazprombankTerminal();
				case BankTerminalType.Zenit:
					return new ZenitTerminal();
				case BankTerminalType.Vtb:
					return new VtbTerminal();
				default:
					throw new EndUserException($"Банковский терминал \"{settings.TerminalType.GetDescription()}\" не поддерживается");
			}
		}
	}
}
