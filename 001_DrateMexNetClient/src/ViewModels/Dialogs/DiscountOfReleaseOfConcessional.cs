/*
 * Lists every discount type that uses the ReleaseOfConcessional algorithm and preselects the first
 * one. OK only clears WasCancelled and closes the dialog; the caller reads SelectedItem.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using NHibernate.Linq;
using ReactiveUI.Legacy;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
    public class DiscountOfReleaseOfConcessional : SlimScreen, ICancelable
    {
        public bool WasCancelled { get; private set; }
        public NotifyValue<List<DiscountType>> Items { get; set; }
        public NotifyValue<DiscountType> SelectedItem  { get; set; }

        public DiscountOfReleaseOfConcessional()
        {
            DisplayName = "Отпуск по льготе";
            WasCancelled = true;
        }

        public override async Task Load()
        {
            Items.Value = await Query(s => s.Query<DiscountType>()
                .Where(i => i.DiscountAlgorithmId == DiscountAlgorithmEnum.ReleaseOfConcessional)
                .ToList());

            // If the query returns no types, SelectedItem is null.
            SelectedItem.Value = Items.Value?.Count > 0 ? Items.Value.First() :  null;
        }

        /// <summary>
        /// There is no selection check, so the caller can get WasCancelled false with a null
        /// SelectedItem.
        /// </summary>
        public void OK() 
        {
            WasCancelled = false;
            TryClose();
        }
    }
}
