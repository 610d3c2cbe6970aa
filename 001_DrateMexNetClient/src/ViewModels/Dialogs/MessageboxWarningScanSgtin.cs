/*
 * Warning dialog that shows a message and lets the user proceed without scanning, recording that
 * choice in flags the caller reads after the dialog closes.
 */
using System.Windows;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Results;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	public class MessageboxWarningScanSgtin : SlimScreen, ICancelable
    {
        public MessageboxWarningScanSgtin(string message, bool isNoScanning = true)
        {
            // Starts cancelled so that only NoScaning clears it; closing any other way leaves
            // WasCancelled true and NoScan false.
            WasCancelled = true;
            DisplayName = "DrateMex.Net: Внимание!";
            CanNoScaning = isNoScanning;
            Text.Value = message;
        }

        public NotifyValue<string> Text { get; set; }
        public bool CanNoScaning {get;private set;}
        public bool NoScan { get; private set; }
        public bool WasCancelled { get; private set; }
        public bool IsCancel { get; set; }

        public void NoScaning()
        {
            IsCancel = false;
            NoScan = true;
            WasCancelled = false;
            TryClose();
        }
    }
}
