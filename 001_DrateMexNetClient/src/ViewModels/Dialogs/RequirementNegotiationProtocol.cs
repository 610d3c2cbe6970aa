using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Results;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// The authorised person signing the price-agreement protocol of vitally important drugs
	/// (WaybillProtocolDocumentSettings.Person1Name), kept in the loaded settings only (the database does not hold it).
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

		public void OK()
		{
			if (Settings.Value?.WaybillProtocolDoc != null)
				Settings.Value.WaybillProtocolDoc.Person1Name = Fio.Value?.Trim();
			WasCancelled = false;
			TryClose();
		}

		public void Close()
		{
			TryClose();
		}
	}
}
