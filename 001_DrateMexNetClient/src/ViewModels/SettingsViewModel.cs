using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels
{
	/// <summary>
	/// The settings the work needs from the user, one tab each: the markups of vitally important drugs at the current
	/// address (VitallyImportantMarkupsTab), the certificate, client id and secret for the marking system (MarkingTab),
	/// the fiscal register, the bank terminal and the sales address of the cash desk (DevicesTab), the months of document
	/// history an update loads (AdditionalTab, kept in this workstation's LocalSettings). OK saves them; the next sync
	/// sends the settings to the server.
	/// </summary>
	public class SettingsViewModel : SlimScreen
	{
		public SettingsViewModel(string tab)
		{
			DisplayName = "Настройки";
			SelectedTab = tab ?? "VitallyImportantMarkupsTab";
		}

		// The name of the tab in front, the first one when none is named.
		public string SelectedTab { get; set; }
		// Copies of the markups: the settings in use change only with OK.
		public List<MarkupConfig> Markups { get; private set; }
		public string[] Certificates { get; private set; }
		public string CurrentCertificate { get; set; }
		public string HsClientId { get; set; }
		public string HsClientSecret { get; set; }
		public CheckPrintingType CheckPrintingType { get; set; }
		public BankTerminalType TerminalType { get; set; }
		// One of Addresses: the one whose products of the day the till sells (Frontend.LoadTodayDiscounts).
		public Address StaticAddress { get; set; }
		public int MaxHistoryDepthInMonths { get; set; }

		public override Task Load()
		{
			var settings = Settings.Value;
			var address = Shell?.CurrentAddress.Value;
			Markups = settings.Markups.Where(x => x.Type == MarkupType.VitallyImportant && x.Address?.Id == address?.Id)
				.OrderBy(x => x.Begin)
				.Select(x => new MarkupConfig { Id = x.Id, Begin = x.Begin, End = x.End, Markup = x.Markup, MaxMarkup = x.MaxMarkup })
				.ToList();
			Certificates = DigitalSignature.GetListCertificate();
			CurrentCertificate = settings.HsCert;
			HsClientId = settings.HsClientId;
			HsClientSecret = settings.HsClientSecret;
			StaticAddress = Addresses.FirstOrDefault(x => x.Id == settings.StaticAddress?.Id);
			CheckPrintingType = settings.CheckPrintingType;
			TerminalType = settings.TerminalType;
			MaxHistoryDepthInMonths = LocalSettings.Value.MaxHistoryDepthInMonths;
			Refresh();
			return base.Load();
		}

		public async Task OK()
		{
			var address = Shell?.CurrentAddress.Value;
			await Session(s => {
				var settings = s.Query<Settings>().First();
				settings.HsCert = CurrentCertificate;
				settings.HsClientId = HsClientId;
				settings.HsClientSecret = HsClientSecret;
				settings.StaticAddress = StaticAddress == null ? null : s.Load<Address>(StaticAddress.Id);
				settings.CheckPrintingType = CheckPrintingType;
				settings.TerminalType = TerminalType;
				foreach (var markup in Markups) {
					var saved = settings.Markups.FirstOrDefault(x => x.Id == markup.Id);
					if (saved == null)
						settings.Markups.Add(saved = new MarkupConfig { Settings = settings, Address = address, Type = MarkupType.VitallyImportant });
					saved.Begin = markup.Begin;
					saved.End = markup.End;
					saved.Markup = markup.Markup;
					saved.MaxMarkup = markup.MaxMarkup;
				}
				settings.IsNew = true;
				s.Query<LocalSettings>().First().MaxHistoryDepthInMonths = MaxHistoryDepthInMonths;
			});
			LocalSettings.Value.MaxHistoryDepthInMonths = MaxHistoryDepthInMonths;
			await Env.ReloadSettings();
			TryClose();
		}
	}
}
