using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Results;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// The barcode scanner of this workstation: Code is the name (or part of it) of the scanner device whose input
	/// is taken as scans (Settings.BarcodeDev), ScanCode the field to try a scan in. OK saves the device name.
	/// </summary>
	public class ScannerConfig : SlimScreen, ICancelable
	{
		public ScannerConfig()
		{
			DisplayName = "Настройка сканера штрихкодов";
			WasCancelled = true;
		}

		public NotifyValue<string> Code { get; set; }
		public NotifyValue<string> ScanCode { get; set; }
		public bool WasCancelled { get; private set; }

		public override Task Load()
		{
			Code.Value = Settings?.Value?.BarcodeDev;
			return base.Load();
		}

		public async Task OK()
		{
			var device = string.IsNullOrWhiteSpace(Code.Value) ? null : Code.Value.Trim();
			await Session(s => {
				var settings = s.Query<Settings>().First();
				settings.BarcodeDev = device;
			});
			if (Settings?.Value != null)
				Settings.Value.BarcodeDev = device;
			WasCancelled = false;
			TryClose();
		}
	}
}
