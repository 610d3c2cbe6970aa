/*
 * Dialog that creates a quarantine transfer document with an editable accounting date. The
 * constructor copies the date from Doc into DocDate, OK writes it back, and Doc.Create runs
 * through Execute before the dialog closes as not cancelled.
 */
using System;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Inventory;
using NHibernate;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
    public class CreateQuarantineDoc : SlimScreen, ICancelable
    {
        public CreateQuarantineDoc(QuarantineDoc doc)
        {
            Doc = doc;
            DocDate.Value = Doc.AccountingDate;

            DisplayName = "Создание перемещения в карантин";
            WasCancelled = true;
        }

        public QuarantineDoc Doc { get; set; }
        public NotifyValue<DateTime> DocDate { get; set; }
        public bool WasCancelled { get; private set; }

        public async Task OK()
        {
            if (!IsValid(Doc))
                return;

            // Written back only after IsValid passes, so a rejected OK leaves Doc's date
            // unchanged.
            Doc.AccountingDate = DocDate.Value;

            await Execute(s => Doc.Create(s, App, Login, true));
            WasCancelled = false;
            TryClose();
        }
    }
}
