using DrateMex.Contract;

namespace DrateMex.Net.Client.Models.Log
{
	// A change of one setting, written to the operations journal as a ClientDocumentLog.
	public class LogItem
	{
		public LogItem(string tabName, string propertyName, DocumentLogSettingsAction settingsAction = DocumentLogSettingsAction.Change)
		{
			TabName = tabName;
			PropertyName = propertyName;
			SettingsAction = settingsAction;
		}

		public DocumentLogAction Action { get; set; } = DocumentLogAction.Change;
		public string PropertyName { get; set; }
		// The settings tab of the property, e.g. "Дополнительно" (LoggingAttribute.Tab).
		public string TabName { get; set; }
		public DocumentLogSettingsAction SettingsAction { get; set; }
	}
}
