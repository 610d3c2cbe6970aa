/*
 * Dialog view model that copies one ActionLogItem into display properties and reports whether the
 * user confirmed it: WasCancelled starts true and only OK clears it before closing, so a caller
 * reads it after the dialog has closed.
 */
using System;
using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;
using Common.Tools;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	public class ActionLogDetails : SlimScreen
	{
		public string Name
		{ get; set; }

		public DocumentLogSettingsAction ActionId
		{ get; set; }

		public DateTime Date
		{ get; set; }

		public string DocumentLine
		{ get; set; }

		public bool IsDocumentLine => !string.IsNullOrEmpty(DocumentLine);

		public string ActionDescription
		{ get; set; }

		public bool WasCancelled { get; private set; }

		public ActionLogDetails(ActionLogItem item)
		{
			WasCancelled = true;
			DisplayName = "RenveLia: Детализация журнала операций";
			Name = item.PropertyName;
			ActionId = item.SettingsAction;
			DocumentLine = item.DocumentLine;
			// An item with a null or empty description gets the text DescriptionHelper gives for
			// its action id instead.
			ActionDescription = string.IsNullOrEmpty(item.ActionDescription)
				? DescriptionHelper.GetDescription(ActionId) : item.ActionDescription;
			Date = item.Date;
		}

		public void OK()
		{
			WasCancelled = false;
			TryClose();
		}
	}
}
