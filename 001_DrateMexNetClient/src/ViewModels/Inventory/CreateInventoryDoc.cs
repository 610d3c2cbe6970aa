/*
 * Dialog that creates a surplus inventory document. OK validates Doc, runs Doc.Create through
 * Execute with the app and current login, and only after that call completes clears WasCancelled
 * and closes the dialog.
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
    public class CreateInventoryDoc : SlimScreen, ICancelable
    {
        public CreateInventoryDoc(InventoryDoc doc)
        {
            Doc = doc;
            DisplayName = "Создание документа излишков";
            // Starts as cancelled, so any close other than a completed OK reports cancellation.
            WasCancelled = true;
        }

        public InventoryDoc Doc { get; set; }
        public bool WasCancelled { get; private set; }

        public async Task OK()
        {
            if (!IsValid(Doc))
                return;

            await Execute(s => Doc.Create(s, App, Login, true));
            WasCancelled = false;
            TryClose();
        }
    }
}
