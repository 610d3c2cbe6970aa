using DrateMex.Contract;

namespace DrateMex.Net.Client.Models.Log
{
	/// <summary>
	/// A change of a setting, written to the operations journal as a ClientDocumentLog.
	/// </summary>
	public class LogItem
	{
		public LogItem(string tabName, string propertyName,
			DocumentLogSettingsAction settingsAction = DocumentLogSettingsAction.Change)
		{
			TabName = tabName;
			PropertyName = propertyName;
			SettingsAction = settingsAction;
		}

		public DocumentLogAction Action { get; set; } = DocumentLogAction.Change;
		public string PropertyName { get; set; }
		public string TabName { get; set; }
		public DocumentLogSettingsAction SettingsAction { get; set; }
	}
}
