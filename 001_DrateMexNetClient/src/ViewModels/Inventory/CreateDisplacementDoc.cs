/*
 * Dialog for creating a displacement document: it loads the addresses sorted by name into
 * ClientAddresses. WasCancelled stays true until OK finds Doc valid, so any other way of closing
 * counts as a cancel.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
    public class CreateDisplacementDoc : SlimScreen, ICancelable
    {
        public CreateDisplacementDoc(DisplacementDoc doc)
        {
            Doc = doc;

            DisplayName = "Создание накладной перемещения";
            WasCancelled = true;

            RxQuery(s => s.Query<Address>()?.OrderBy(x => x.Name).ToArray())
                .Subscribe(ClientAddresses);
        }

        public DisplacementDoc Doc { get; set; }

        public bool WasCancelled { get; private set; }
        public NotifyValue<Address[]> ClientAddresses { get; set; }

        public void OK()
        {
            // An invalid Doc leaves the dialog open and WasCancelled still true.
            if (!IsValid(Doc)) return;

            WasCancelled = false;
            TryClose();
        }
    }
}
