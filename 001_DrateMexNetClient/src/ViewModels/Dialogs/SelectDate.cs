using System;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Results;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// Asks for a moment: a day and a time of day. Starts cancelled, so closing by any route other than OK reports
	/// a cancel; Result is the day plus the time.
	/// </summary>
	public class SelectDate : SlimScreen, ICancelable
	{
		public SelectDate(string displayName, DateTime value, string additionalInfo = null)
		{
			WasCancelled = true;
			DisplayName = displayName;
			AdditionalInfo = additionalInfo;
			Date.Value = value.Date;
			Time.Value = value;
		}

		public string AdditionalInfo { get; }
		public NotifyValue<DateTime?> Date { get; set; }
		public NotifyValue<DateTime?> Time { get; set; }
		public bool WasCancelled { get; private set; }

		public DateTime Result => (Date.Value ?? DateTime.Today).Date + (Time.Value?.TimeOfDay ?? TimeSpan.Zero);

		public void OK()
		{
			if (Date.Value == null) {
				Manager.Warning("Укажите дату");
				return;
			}
			WasCancelled = false;
			TryClose();
		}
	}
}
