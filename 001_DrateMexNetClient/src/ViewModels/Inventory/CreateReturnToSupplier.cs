/*
 * Dialog that creates a return document, addressed either to a supplier or to one of the user's
 * own companies. The supplier and company lists load once. A merged, throttled stream of selection
 * and date changes reloads the closed waybills that match the chosen counterparty and date range.
 * OK checks that a counterparty and a return scheme are chosen, copies the counterparty, scheme
 * number, optional waybill and date range into Doc, then validates and creates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Inventory;
using Common.Tools;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
    public class CreateReturnToSupplier : SlimScreen, ICancelable
    {
        public CreateReturnToSupplier(ReturnDoc doc)
        {
            SetFocusSelectShemaReturn.Value = false;
            IsSupplierSelected.Value = true;
            Doc = doc;
            DisplayName = "Создание накладной возврата";
            WasCancelled = true;
            // The default waybill range covers the last seven days up to now.
            Begin.Value = SystemTime2.Now().AddDays(-7);
            End.Value = SystemTime2.Now();
            this.RxQuery(s => s.Query<Supplier>().OrderBy(x => x.FullName).ToList().ToArray())
                .Subscribe(Suppliers);

            this.RxQuery(s => s.Query<Company>().OrderBy(x => x.Name).ToList().ToArray())
                .Subscribe(Companies);

            // Throttling on the UI scheduler lets a burst of changes within 30 ms trigger one
            // query instead of one query per change.
            RxHelper.Changed(IsSupplierSelected)
                .Merge(RxHelper.Changed(Begin))
                .Merge(RxHelper.Changed(End))
                .Merge(RxHelper.Changed(CurrentSupplier))
                .Merge(RxHelper.Changed(CurrentCompany))
                .Throttle(TimeSpan.FromMilliseconds(30), UiScheduler)
                .SelectMany(_ =>
                    this.RxQuery(s => {
                        var list = new List<Waybill>();
                        // Own-company waybills are those with no supplier whose UserSupplierId
                        // matches the chosen company.
                        if (CurrentCompany.HasValue && IsCompanySelected.Value)
                        {
                            list.AddRange(s.Query<Waybill>()
                                .Where(x => x.DocType == DocType.Waybill)
                                .Where(x => x.Status == WaybillStatus.Closed)
                                .Where(x => x.Supplier == null && x.UserSupplierId == CurrentCompany.Value.Id)
                                .Where(x => Begin.HasValue && x.DocumentDate >= Begin.Value)
                                .Where(x => End.HasValue && x.DocumentDate < End.Value.AddDays(1))
                                .ToList());
                        }

                        // Supplier waybills are added to any company waybills already collected,
                        // so both sets appear when both flags and both selections are set.
                        if (CurrentSupplier.HasValue && IsSupplierSelected.Value)
                        {
                            list.AddRange(s.Query<Waybill>()
                                .Where(x => x.DocType == DocType.Waybill)
                                .Where(x => x.Status == WaybillStatus.Closed)
                                .Where(x => x.Supplier != null && x.Supplier.Id == CurrentSupplier.Value.Id)
                                .Where(x => Begin.HasValue && x.DocumentDate >= Begin.Value)
                                .Where(x => End.HasValue && x.DocumentDate < End.Value.AddDays(1))
                                .ToList());
                        }

                        return list.ToArray();
                    })
                )
                .Subscribe(Waybills, CloseCancellation.Token);

            Shemas.Value = new[] {"Схема 415", "Схема 417 (возврат забраковки)"};
        }

        public ReturnDoc Doc { get; set; }
        public bool WasCancelled { get; private set; }
        public NotifyValue<Supplier[]> Suppliers { get; set; }
        public NotifyValue<Supplier> CurrentSupplier { get; set; }
        public NotifyValue<Company[]> Companies { get; set; }
        public NotifyValue<Company> CurrentCompany { get; set; }
        public NotifyValue<DateTime> Begin { get; set; }
        public NotifyValue<DateTime> End { get; set; }
        public NotifyValue<Waybill[]> Waybills { get; set; }
        public NotifyValue<Waybill> CurrentWaybill { get; set; }
        public NotifyValue<bool> IsSupplierSelected { get; set; }
        public NotifyValue<bool> IsCompanySelected { get; set; }
        public NotifyValue<string> CurrentShema { get; set; }
        public NotifyValue<string[]> Shemas { get; set; }
        public NotifyValue<bool> SetFocusSelectShemaReturn { get; set; }

        public async Task OK()
        {
            SetFocusSelectShemaReturn.Value = false;
            // Stops early when neither counterparty is chosen. The per-flag check below catches a
            // flag that is set without its matching selection.
            if (!CurrentSupplier.HasValue && !CurrentCompany.HasValue)
            {
                Manager.Warning("Необходимо выбрать поставщика или собственного контрагента для создания возврата.");
                return;
            }

            if (!CurrentShema.HasValue)
            {
                Manager.Warning("Выберете схему возврата");
                // The flag is reset at the start of OK and set only here, so it is true only after
                // a missing-scheme failure.
                SetFocusSelectShemaReturn.Value = true;
                return;
            }

            if ((IsSupplierSelected.HasValue && IsSupplierSelected.Value && !CurrentSupplier.HasValue) ||
                (IsCompanySelected.HasValue && IsCompanySelected.Value && !CurrentCompany.HasValue))
            {
                Manager.Warning("Необходимо выбрать поставщика или собственного контрагента для создания возврата");
                return;
            }

            // If both flags are on, both updates run, the supplier first and then the company.
            if (IsSupplierSelected && CurrentSupplier.HasValue)
            {
                Doc.UpdateSupplier(CurrentSupplier.Value);
            }

            if (IsCompanySelected && CurrentCompany.HasValue)
            {
                Doc.UpdateCompany(CurrentCompany.Value);
            }

            // Any scheme text other than the first entry, including the second list entry, maps to
            // 417.
            Doc.NumberShemaReturn = CurrentShema.Value == "Схема 415" ? 415 : 417;
            // WaybillId stays null when no waybill is selected.
            Doc.WaybillId = CurrentWaybill.Value?.Id;
            Doc.BeginDate = Begin.Value;
            Doc.EndDate = End.Value;

            // Validation runs after all fields are copied, so it checks the final values.
            if (!IsValid(Doc))
                return;

            await Execute(s => Doc.Create(s, App, Login, true));
            WasCancelled = false;
            TryClose();
        }
    }
}
