/*
 * Imitates a payment terminal without hardware: both calls return null, and Process can fail on
 * demand.
 */
namespace DrateMex.Net.Client.Models.Inventory
{
	public class TerminalEmulator : ITerminal
	{
		private LocalSettings local;

		public TerminalEmulator(LocalSettings local)
		{
			this.local = local;
		}

		public string Process(Check check)
		{
			// When DebugTerminalFault is set in the local settings, every payment fails with error
			// code 521.
			if (local.DebugTerminalFault) {
				throw new TerminalException(521, "На карте недостаточно средств (СБЕРКАРТ)");
			}
			return null;
		}

		public string Report()
		{
			return null;
		}
	}
}
