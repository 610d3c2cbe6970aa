/*
 * Shows a dialog that asks for the date on which the supplier posted a return document. OK()
 * closes it only after IsValid() accepts that date.
 */
using System;
using System.ComponentModel;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using Newtonsoft.Json.Linq;
using Common.Tools;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
    public class FillSupplierPostDateForReturnDoc : SlimScreen, ICancelable
    {
        public FillSupplierPostDateForReturnDoc()
            : this(null){ }

        public FillSupplierPostDateForReturnDoc(ReturnDoc doc)
        {
            DisplayName = "Проведение документа возврат поставщику";
            Doc = doc;
            WasCancelled = true;
            // The document details are visible only when a document was given.
            IsDocInfoVisibility = Doc == null ? new NotifyValue<System.Windows.Visibility>(System.Windows.Visibility.Collapsed) : new NotifyValue<System.Windows.Visibility>(System.Windows.Visibility.Visible);
        }

        public NotifyValue<DateTime?> SupplierPostDate { get; set; }
        public ReturnDoc Doc { get; private set; }
        public NotifyValue<System.Windows.Visibility> IsDocInfoVisibility { get; set; }
        /// <summary>
        /// Starts true, and only a successful OK() sets it to false.
        /// </summary>
        public bool WasCancelled { get; set; }

        public void OK()
        {
            if (!IsValid())
                return;

            WasCancelled = false;
            TryClose();
        }

        private bool IsValid()
        {
            // An empty date is always rejected.
            if (!SupplierPostDate.HasValue)
            {
                Manager.Warning("Необходимо заполнить дату проведения поставщиком");
                return false;
            }
            // Without a document, a date before today is rejected.
            if (Doc == null && SupplierPostDate.Value < DateTime.Today)
            {
                Manager.Warning("Дата проведения поставщиком должна быть не меньше даты создания");
                return false;
            }
            // With a document, the date must not be earlier than the calendar day of Doc.Date. The
            // time part is dropped, so any time on the document's own day passes.
            if (Doc != null && SupplierPostDate.Value < Doc.Date.Date)
            {
                Manager.Warning("Дата проведения поставщиком должна быть не меньше даты создания");
                return false;
            }

            return true;
        }
    }
}
