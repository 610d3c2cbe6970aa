using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Models.Results;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// The authorised person signing the price-agreement protocol of vitally important drugs
	/// (WaybillProtocolDocumentSettings.Person1Name), kept in the settings.
	/// </summary>
	public class RequirementNegotiationProtocol : SlimScreen, ICancelable
	{
		public RequirementNegotiationProtocol()
		{
			DisplayName = "Протокол согласования цен";
			WasCancelled = true;
		}

		public bool WasCancelled { get; private set; }
		public NotifyValue<string> Fio { get; set; }

		public override Task Load()
		{
			Fio.Value = Settings.Value?.WaybillProtocolDoc?.Person1Name;
			return Task.CompletedTask;
		}

		public async Task OK()
		{
			var fio = Fio.Value?.Trim();
			await Session(s => {
				var settings = s.Query<Settings>().First();
				if (settings.WaybillProtocolDoc == null)
					settings.WaybillProtocolDoc = new WaybillProtocolDocumentSettings();
				settings.WaybillProtocolDoc.Person1Name = fio;
				settings.IsNew = true;
				s.Update(settings);
			});
			if (Settings.Value?.WaybillProtocolDoc != null)
				Settings.Value.WaybillProtocolDoc.Person1Name = fio;
			NotifyDbChanged(typeof(Settings));
			WasCancelled = false;
			TryClose();
		}

		public void Close()
		{
			TryClose();
		}
	}
}
