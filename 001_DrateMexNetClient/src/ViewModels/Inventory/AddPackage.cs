/*
 * Lets the user create a package: as the user types a catalog name, input is throttled and
 * matching catalog entries are loaded into Catalogs. OK builds a Package from the chosen catalog,
 * quantity and divider, validates it through a session query, and closes the dialog only if it
 * passes. WasCancelled starts true and is cleared only by a successful OK, so any other way of
 * closing reads as cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DynamicData;
using NHibernate.Linq;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
    public class AddPackage : SlimScreen, ICancelable
    {
        public Package Package;
        /// <summary>
        /// The throttled search reuses the current Catalogs list when the typed term equals the
        /// selected entry's FullName, so choosing an entry does not trigger a fresh search for that
        /// same text.
        /// </summary>
        public AddPackage()
        {
            DisplayName = "Добавление упаковки";
            WasCancelled = true;
            //Загрузка каталога с задержкой по мере ввода
            CatalogTerm.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
                .SelectMany(_ => RxQuery(s =>
                    CurrentCatalog.Value != null && CurrentCatalog.Value.FullName == CatalogTerm.Value ? Catalogs.Value : Catalog.Search(s, CatalogTerm.Value)))
                .Subscribe(Catalogs, CloseCancellation.Token);
        }

        //Список возможных результатов ввода наименования в справочник
        public NotifyValue<List<Catalog>> Catalogs { get; set; }
        //Текущий выбранный элемент из списка наименований
        public NotifyValue<Catalog> CurrentCatalog { get; set; }
        //Ввод названия в справочник препаратов
        public NotifyValue<string> CatalogTerm { get; set; }
        //Количество в упаковке
        public NotifyValue<uint> Quantity { get; set; }
        //Делитель
        public NotifyValue<uint> Divider { get; set; }

        public bool WasCancelled { get; private set; }

        public async Task OK()
        {
            Package = new Package(
                CurrentCatalog.Value,
                Quantity.Value,
                Divider.Value);
            // Package is assigned before validation, so after a failed check it still holds the
            // rejected instance while the dialog stays open.
            await Query(s => Package.Validate(s));
            if (IsValid(Package))
            {
                WasCancelled = false;
                TryClose();
            }
        }
    }
}
