/*
 * Dialog that creates an inventory-count document for one address. OK validates Doc and checks the
 * address in its own session for on-hold stock that still has quantity or reserved quantity,
 * asking the user whether to continue if there is any. It then stops if outgoing documents at the
 * address are still open, and only after both checks creates the document and closes as not
 * cancelled.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.ViewModels.Inventory;
using NHibernate;
using ReactiveUI;
using System.Windows;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
    public class CreateInventoryDoc2 : SlimScreen, ICancelable
    {
        public CreateInventoryDoc2(Inventory2Doc doc)
        {
            Doc = doc;
            DisplayName = "Создание документа инвентаризации";
            WasCancelled = true;
        }

        public Inventory2Doc Doc { get; set; }
        public bool WasCancelled { get; private set; }

        public async Task OK()
        {
            if (!IsValid(Doc))
                return;

            await using (var s = await OpenSessionAsync())
            {
                // True when at least one on-hold stock row at the document's address still has
                // quantity or reserved quantity; rows with both at zero do not count.
                var someStillNotFinishedOnHold = await s.Query<Stock>()
                    .Where(x => x.Address.Id == Doc.Address.Id)
                    .Where(x => x.Status == StockStatus.OnHold)
                    .Where(x => x.Quantity > 0 || x.ReservedQuantity > 0)
                    .Any();

                await s.Commit();

                // Cancel closes the dialog without creating anything and leaves WasCancelled true;
                // OK, or the absence of such stock, continues.
                if (someStillNotFinishedOnHold
                    && Manager.Question("У Вас на адресе '" + Doc.AddressName + "' имеются препараты в статусе «Допоставка», для продолжения проведения инвентаризации их необходимо вывести из статуса «Допоставка»: " +
                        "либо досканировать оставшиеся КИЗы, либо подтвердить, что препарат немаркированный. " +
                        "Если Вы этого не сделаете, то при проведении инвентаризации по товарам, по которым кол-во КИЗ не равно кол-ву товара - будет создан документ «Списания».",
                        MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                {
                    TryClose();
                    return;
                }
            }

            var openSubDocs = await Query(s =>
                Inventory2Doc.GetOpenDocsForAddress(s, Doc.Address, App));
            // A non-empty list of open documents aborts creation with an exception that carries
            // the list, before Create runs.
            if (!string.IsNullOrEmpty(openSubDocs))
                throw new EndUserException($"На адресе {Doc.Address.NameExt} есть расходные документы, работа с которыми не завершена: {openSubDocs} для продолжения создания документа по инвентаризации их необходимо провести, получить или удалить");
            await Session(s => Doc.Create(s, App, Login));

            WasCancelled = false;
            TryClose();
        }
    }
}
