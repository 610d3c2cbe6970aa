/*
 * Dialog model that splits one stock batch into smaller units. The constructor links the
 * observable values into chains. The selected package sets the multiplicity and the list of
 * allowed quantities, and the first quantity and first package become the defaults. Any change of
 * rounding or multiplicity recomputes a preview retail price by unpacking the source batch without
 * reserving it. Load sets the rounding and the packages, which starts these chains, and it gathers
 * warnings. OK validates the input, asks for confirmation, runs the real unpack into DstStock and
 * marks the dialog as not cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using Common.Tools;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
    public class Unpack : SlimScreen, ICancelable
    {
        /// <summary>
        /// Passed only to the final Unpack in OK; the price preview always passes false.
        /// </summary>
        private bool _makeReserve;

        public Unpack(Stock stock, bool makeReserve = false)
        {
            // A batch that is already unpacked is rejected before any state is set up.
            if (stock.Unpacked)
                throw new EndUserException("Товар уже распакован");

            _makeReserve = makeReserve;

            // Starts as true, so any way of closing other than a confirmed OK reports the dialog
            // as cancelled.
            WasCancelled = true;

            DisplayName = "Распаковка";
            SrcStock.Value = stock;

            CurrentPackage.Where(x => x != null).Select(x => (uint?)x.Quantity).Subscribe(Multiplicity);
            CurrentPackage.Where(x => x != null).Select(x => {
                // A divider of 0 is replaced with 1 on the package object itself, which avoids a
                // division by zero below.
                if (x.Divider == 0) {
                    x.Divider = 1;
                }
                // Integer division drops the remainder, e.g. quantity 10 with divider 3 gives 3
                // steps and the list 3, 6, 9.
                var qtyDivider = x.Quantity / x.Divider;
                var result = new List<uint>();
                for (uint i = 0; i < qtyDivider; i++)
                    result.Add((i + 1) * x.Divider);
                return result;
            }).Subscribe(Quantities);
            // A null list yields a null current quantity, which the HasValue filter keeps out of
            // Quantity, so Quantity keeps its previous value.
            Quantities.Select(x => x?.FirstOrDefault()).Subscribe(CurrentQuantity);
            CurrentQuantity.Where(x => x.HasValue).Subscribe(Quantity);
            Packages.Select(x => x?.FirstOrDefault()).Subscribe(CurrentPackage);

            // Uses a multiplicity of 1 while none is set and keeps only the retail cost of the
            // trial result.
            Rounding.CombineLatest(Multiplicity, (x, y) => SrcStock.Value.Unpack(y.GetValueOrDefault(1), x, false).RetailCost)
                .Subscribe(RetailPrice);
        }

        public Catalog Catalog { get; set; }
        public NotifyValue<Rounding> Rounding { get; set; }
        public NotifyValue<decimal?> RetailPrice { get; set; }
        public NotifyValue<uint?> Quantity { get; set; }
        public NotifyValue<string> CatalogName { get; set; }
        public NotifyValue<string> CatalogForm { get; set; }
        public NotifyValue<uint?> Multiplicity { get; set; }
        public NotifyValue<Stock> SrcStock { get; set; }
        public NotifyValue<Stock> DstStock { get; set; }
        public NotifyValue<string> Warning { get; set; }
        public NotifyValue<Package> CurrentPackage { get; set; }
        public NotifyValue<Package[]> Packages { get; set; }
        public NotifyValue<uint?> CurrentQuantity { get; set; }
        public NotifyValue<List<uint>> Quantities { get; set; }
        public bool WasCancelled { get; set; }

        public override async Task Load()
        {
            var warnings = new List<string>();
            Rounding.Value = Settings.Value.UnpackingRounding;
            // First throws when no catalog has the stock's catalog guid.
            Catalog = await Query(s => s.Query<Catalog>()
                .Fetch(x => x.Name)
                .First(x => x.GuidId == SrcStock.Value.CatalogGuidId));
            Packages.Value = (await Query(s => s.Query<Package>().Where(x => x.Catalog == Catalog).ToArray()));
            CatalogName.Value = Catalog.Name.Name;
            CatalogForm.Value = Catalog.Form;

            // Warnings are only shown; OK does not check this flag.
            if (Catalog.VitallyImportant)
                warnings.Add("Распаковка ЖНВЛС товаров запрещена");

            // Looks for an available batch of the same catalog at the same address that already
            // has a multiplicity above 1.
            var exists = await Query(s =>
                Stock.AvailableStocks(s, SrcStock.Value.Address)
                .Any(x => x.CatalogGuidId == SrcStock.Value.CatalogGuidId &&
                    x.Multiplicity > 1));
            if (exists)
                warnings.Add("На складе есть распакованные партии");

            Warning.Value = warnings.Implode(System.Environment.NewLine);
        }

        public void OK()
        {
            // The checks run in order; the first one that fails writes its message to Warning and
            // returns without unpacking.
            if (Quantity.Value == null) {
                Warning.Value = "Не указано количество";
                return;
            }

            if (Multiplicity.Value == null) {
                Warning.Value = "Не указано количество в упаковке";
                return;
            }

            if (SrcStock.Value.Unpacked) {
                Warning.Value = "Данная партия уже распакована";
                return;
            }

            // The chosen quantity may not exceed the units per package, e.g. 12 with 10 per
            // package is refused.
            if (Quantity.Value > Multiplicity.Value) {
                Warning.Value = "Заказ превышает количество в упаковке";
                return;
            }

            if (Multiplicity.Value > 1000) {
                Warning.Value = "Недопустимая операция, количество в упаковке не может превышать 1000";
                return;
            }

            if (RetailPrice.Value == 0.00m) {
                Warning.Value = "Итоговая цена 0.00 рублей! Проверьте правильность введенных данных!";
                return;
            }

            // Answering No returns with the dialog open and WasCancelled still true.
            if (Manager.Question("Распаковка действие необратимое, подтвердите, что Вы действительно хотите добавить распакованную позицию в чек", MessageBoxButton.YesNo) == MessageBoxResult.No)
                return;

            // Only the multiplicity, rounding and reserve flag reach Unpack; the selected Quantity
            // is not passed here.
            DstStock.Value = SrcStock.Value.Unpack(Multiplicity.Value.Value, Rounding.Value, _makeReserve);
            WasCancelled = false;
            TryClose();
        }
    }
}
