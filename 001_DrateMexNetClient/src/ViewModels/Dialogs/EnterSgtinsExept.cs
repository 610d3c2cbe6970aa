/*
 * Shows a list of marking codes and lets the user scan the ones that are physically present. Each
 * scan marks the matching row and re-sorts the list so unscanned rows come first. OK() then
 * decides from the number of unscanned codes whether the caller may use them, and
 * GetSgtinsNoScanned() returns those codes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Inventory;
using Common.NHibernate;
using Common.Tools;
using NHibernate;
using DynamicData;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
    public class EnterSgtinsExept : SlimScreen, IBarcodeAware, ICancelable
    {
        /// <summary>
        /// Stays true unless OK() finds between one and _maxCount unscanned codes.
        /// </summary>
        public bool WasCancelled { get; private set; }
        /// <summary>
        /// Upper limit on how many unscanned codes OK() accepts.
        /// </summary>
        private int _maxCount;

        public EnterSgtinsExept(List<SgtinAction> sgtinActions, int maxCount)
        {
            WasCancelled = true;
            DisplayName = "Список КИЗ";

            // Rows are copied into SgtinScanItem snapshots; OrderBy on a bool puts false first, so
            // unscanned rows lead, and it keeps the input order within each group.
            SgtinScanItems.Value = sgtinActions
                .Select(x => new SgtinScanItem(x))
                .OrderBy(x => x.IsScanned)
                .ToList();
            _maxCount = maxCount;
        }

        public NotifyValue<List<SgtinScanItem>> SgtinScanItems { get; set; }

        public void BarcodeScanned(string scanCode)
        {
            // The scanned text must first have the form of a full code; otherwise the list is not
            // searched at all.
            if (!SgtinAction.IsMatchSgtin(scanCode))
            {
                Manager.Error($"Код '{scanCode}' не является КИЗ (кодом маркировки). Если Вы уверены, что сканируете КИЗ проверьте настройки Вашего сканера");
                return;
            }

            // Takes the first row with an exactly equal code. Scanning a row that is already
            // marked sets it again and raises no error.
            var item = SgtinScanItems.Value.FirstOrDefault(x => x.Sgtin == scanCode);
            if (item == null)
            {
                Manager.Error($"КИЗ (код маркировки) {scanCode} не найден среди списка КИЗ");
                return;
            }

            item.IsScanned = true;
            // Builds a new sorted list and stores it back, which moves the newly scanned row below
            // the rows still unscanned.
            SgtinScanItems.Value = SgtinScanItems.Value.OrderBy(x => x.IsScanned).ToList();
        }

        public List<string> GetSgtinsNoScanned() => SgtinScanItems.Value.Where(x => !x.IsScanned)
            .Select(x => x.Sgtin).ToList();

        public void OK()
        {
            var sgtinNoScanned = GetSgtinsNoScanned();
            // For example, with _maxCount 3, five unscanned codes keep the dialog open with an
            // error, while two are accepted.
            if (sgtinNoScanned.Count > _maxCount)
            {
                Manager.Error($"КИЗ в количестве {sgtinNoScanned.Count} шт. не могут быть добавлены в документ, т.к. для подтверждения текущей партии требуется всего {_maxCount} шт. Необходимо продолжить сканирование.");
                return;
            }

            // When every code has been scanned, the dialog shows an error and closes with
            // WasCancelled still true, so the caller receives a cancel.
            if (sgtinNoScanned.Count == 0)
            {
                Manager.Error("Все КИЗ, представленные в списке отсканированы, добавления в документ не произойдет.");
                TryClose();
                return;
            }

            WasCancelled = false;
            TryClose();
        }

        /// <summary>
        /// A read-only copy of the fields the list shows. IsScanned is the only value the dialog
        /// changes.
        /// </summary>
        public class SgtinScanItem
        {
            public SgtinScanItem(SgtinAction sgtinAction)
            {
                Sgtin = sgtinAction.Sgtin;
                Status = sgtinAction.Status;
                IsSendToMarking = sgtinAction.IsSendToMarking;
                IsConfirmed = sgtinAction.IsConfirmed;
                // Treated as not sold when the action has no SgtinRef.
                WasSold = sgtinAction.SgtinRef?.WasSold ?? false;
            }

            public string Sgtin { get; private set; }

            public SgtinActionStatus Status { get; private set; }

            public bool IsSendToMarking { get; private set; }

            public bool IsConfirmed { get; private set; }

            public bool WasSold { get; private set; }

            [Style(Description = "КИЗ в наличии")]
            public bool IsScanned { get; set; }
        }
    }
}
