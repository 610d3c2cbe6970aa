/*
 * View model for a print settings dialog that lists the installed printer names and holds whether
 * to view or print. The caller reads WasCancelled once the dialog closes, and only Save sets it to
 * false.
 */
using System.Collections.ObjectModel;
using System.Linq;
using DrateMex.Net.Client.Config;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Results;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
    public partial class PrintSetting : SlimScreen, ICancelable
    {
        public bool WasCancelled { get; private set; }
        public bool IsPrint { get; set; }

        public ObservableCollection<string> Printers { get; set; }

        public PrintSetting()
        {
            DisplayName = "Настройка печати";

            // Starts as cancelled, so Close or any other way of closing the window reports a
            // cancel.
            WasCancelled = true;

            Printers = new ObservableCollection<string>(PrintHelper.GetPrinters().Select(x => x.Name));
            // The empty entry is added after the installed printer names, so it is always last in
            // the list.
            Printers.Add("");
        }

        public PrintSetting(string printerName, bool isView) : this()
        {
            PrinterName = printerName;
            IsView = isView;

            // Viewing and printing start as opposites: isView true gives IsPrint false.
            IsPrint = !IsView;
        }

        public void Save()
        {
            WasCancelled = false;
            TryClose();
        }

        public void Close()
        {
            TryClose();
        }
    }
}
