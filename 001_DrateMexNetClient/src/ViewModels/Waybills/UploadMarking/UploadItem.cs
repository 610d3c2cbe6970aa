/*
 * Wraps one inventory document (waybill, displacement, write-off, return, shipping, inventory or a
 * single SSCC) as a selectable row for uploading marking codes. Each constructor copies header
 * fields from its document and builds UploadDetail rows from the lines marked IsMarking, or from
 * the SSCC itself. It then calls UpdateStats, which derives Status, the counts and the request ids
 * from the SgtinAction array for the given request. SelectedForUpload only accepts true while
 * CanSelectedForUpload holds, and NotifyUpdate refreshes bindings after fields are changed in
 * place.
 */
using System;
using System.Linq;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.ViewModels.Waybills.UploadMarking
{
	public class UploadItem : BaseNotify
	{
        /// <summary>
        /// Generated anew for each instance, so two items built from the same document share DocId
        /// but never Id.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        private bool _selectedForUpload;

		/// <summary>
		/// Fixes TypeDoc to Income. Lines without IsMarking get no UploadDetail, so a waybill with
		/// no marked lines yields an empty Details array and Quantity 0.
		/// </summary>
		public UploadItem(Waybill waybill, Guid? requestId, SgtinAction[] sgtins)
        {
            Document = waybill;
            TypeDoc = Contract.InventoryDocType.Income;
            DocId = waybill.Id;
            DocumentNumber = waybill.ProviderDocumentId;
            DocumentDate = waybill.DocumentDate;
            AddressName = waybill.AddressName;
            Address = waybill.Address;
            SupplierName = waybill.SupplierName;
            AcceptDate = waybill.AcceptDate;

            var details = waybill.Lines.Where(x => x.IsMarking);

            // Details must be assigned before UpdateStats runs, because UpdateStats sums Details'
            // quantities and would throw on a null array.
            Details = details.Select(x => new UploadDetail(x, requestId, sgtins)).ToArray();

            UpdateStats(sgtins, requestId);
        }

		/// <summary>
		/// Rejects SGTIN actions with an exception. TypeDoc comes from the action rather than being
		/// fixed, and the stats are computed over this single action using its own RequestId.
		/// </summary>
		public UploadItem(Waybill waybill, SgtinAction sscc)
        {
            if (sscc.IsSgtin) {
                throw new Exception("Требуется код SSCC");
            }
            Document = waybill;
            TypeDoc = sscc.TypeDoc;
            DocId = waybill.Id;
            DocumentNumber = waybill.ProviderDocumentId;
            DocumentDate = waybill.DocumentDate;
            AddressName = waybill.AddressName;
            Address = waybill.Address;
            SupplierName = waybill.SupplierName;
            AcceptDate = waybill.AcceptDate;
            Details = new [] {new UploadDetail(sscc)};

            UpdateStats(new [] { sscc }, sscc.RequestId);
        }

		/// <summary>
		/// Uses the destination address name as AddressName and the source address name as
		/// SupplierName.
		/// </summary>
		public UploadItem(DisplacementDoc displacementDoc, Guid? requestId, SgtinAction[] sgtins)
        {
            Document = displacementDoc;
            TypeDoc = Contract.InventoryDocType.Displacement;
            DocId = displacementDoc.Id;
            DocumentNumber = displacementDoc.NumberDoc;
            DocumentDate = displacementDoc.Date;
            AddressName = displacementDoc.DstAddressName;
            Address =  displacementDoc.Address;
            SupplierName = displacementDoc.SrcAddressName;
            AcceptDate = displacementDoc.CloseDate;

            var details = displacementDoc.Lines.Where(x => x.IsMarking);

            Details = details.Select(x => new UploadDetail(x, requestId, sgtins)).ToArray();
            UpdateStats(sgtins, requestId);
        }

		public UploadItem(WriteoffDoc writeoffDoc, Guid? requestId, SgtinAction[] sgtins)
        {
            Document = writeoffDoc;
            TypeDoc = Contract.InventoryDocType.Writeoff;
            DocId = writeoffDoc.Id;
            DocumentNumber = writeoffDoc.NumberDoc;
            DocumentDate = writeoffDoc.Date;
            SupplierName = writeoffDoc.AddressName;
            AcceptDate = writeoffDoc.CloseDate;
            AddressName = writeoffDoc.AddressName;
            Address = writeoffDoc.Address;

            var details = writeoffDoc.Lines.Where(x => x.IsMarking);

            Details = details.Select(x => new UploadDetail(x, requestId, sgtins)).ToArray();
            UpdateStats(sgtins, requestId);
        }

        /// <summary>
        /// AddressName and SupplierName are filled crosswise from the document's SupplierName and
        /// AddressName. This is the only constructor that sets NumberShemaReturn; every other item
        /// keeps 0.
        /// </summary>
        public UploadItem(ReturnDoc returnDoc, Guid? requestId, SgtinAction[] sgtins)
        {
            Document = returnDoc;
            TypeDoc = Contract.InventoryDocType.Return;
            DocId = returnDoc.Id;
            AddressName = returnDoc.SupplierName;
            Address = returnDoc.Address;
            DocumentNumber = returnDoc.NumberDoc;
            DocumentDate = returnDoc.Date;
            SupplierName = returnDoc.AddressName;
            AcceptDate = returnDoc.CloseDate;
            NumberShemaReturn = returnDoc.NumberShemaReturn;

            var details = returnDoc.Lines.Where(x => x.IsMarking);

            Details = details.Select(x => new UploadDetail(x, requestId, sgtins)).ToArray();
            UpdateStats(sgtins, requestId);
        }

        /// <summary>
        /// Reads ShipTo.Name and Address.NameExt, so a shipping document with a null ShipTo or
        /// Address throws here.
        /// </summary>
        public UploadItem(ShippingDoc shippingDoc, Guid? requestId, SgtinAction[] sgtins)
        {
            Document = shippingDoc;
            TypeDoc = Contract.InventoryDocType.Shipping;
            DocId = shippingDoc.Id;
            AddressName = shippingDoc.ShipTo.Name;
            Address = shippingDoc.Address;
            DocumentNumber = shippingDoc.NumberDoc;
            DocumentDate = shippingDoc.Date;
            SupplierName = shippingDoc.Address.NameExt;
            AcceptDate = shippingDoc.CloseDate;
            var details = shippingDoc.Lines.Where(x => x.IsMarking);
            Details = details.Select(x => new UploadDetail(x, requestId, sgtins)).ToArray();
            UpdateStats(sgtins, requestId);
        }

        public UploadItem(Inventory2Doc inventory2Doc, Guid? requestId, SgtinAction[] sgtins)
        {
            Document = inventory2Doc;
            TypeDoc = Contract.InventoryDocType.Inventory2;
            DocId = inventory2Doc.Id;
            DocumentNumber = inventory2Doc.NumberDoc;
            DocumentDate = inventory2Doc.Date;
            SupplierName = inventory2Doc.AddressName;
            AcceptDate = inventory2Doc.CloseDate;
            AddressName = inventory2Doc.AddressName;
            Address = inventory2Doc.Address;

            var details = inventory2Doc.Lines.Where(x => x.IsMarking);

            Details = details.Select(x => new UploadDetail(x, requestId, sgtins)).ToArray();
            UpdateStats(sgtins, requestId);
        }

        private void UpdateStats(SgtinAction[] sgtins, Guid? requestId)
        {
            // Maps Guid.Empty to null, so an empty request id matches actions that carry neither
            // Request702Id nor RequestId.
            requestId = requestId == Guid.Empty ? null : requestId;

            RequestId = requestId;

            // An action's key is Request702Id when present, otherwise RequestId. Only matching
            // actions that are not yet Processed count toward CountSgtins and supply Request702Id
            // and RefusedId.
            var sgtinItems = sgtins.Where(x => (x.Request702Id ?? x.RequestId) == requestId && x.Status != SgtinActionStatus.Processed).ToList();

            // Picks the matching non-New action with the lowest enum value of Status. With no such
            // action, the item reports New.
            var sgtin = sgtins.Where(x => (x.Request702Id ?? x.RequestId) == requestId && x.Status != SgtinActionStatus.New)
                .OrderBy(x => x.Status)
                .FirstOrDefault();
            Status = sgtin == null ? SgtinActionStatus.New : sgtin.Status;

            CountSgtins = sgtinItems.Count();
            var first = sgtinItems.FirstOrDefault();
            Request702Id = first?.Request702Id;
            RefusedId = first?.RefusedId;
            // Unlike CountSgtins, this counts every action in the array that has any request id,
            // whatever the requestId filter.
            CountSendedSgtins = sgtins.Where(x => (x.Request702Id ?? x.RequestId) != null).Count();
            // An empty array gives false, because All alone would be true for no elements.
            Ignored = sgtins.Any() && sgtins.All(x => x.Status == SgtinActionStatus.Ignored);
            Quantity = Details.Sum(x => x.Quantity);
        }

        public Guid DocId { get; set; }

		public string DocumentNumber { get; set; }

		public DateTime DocumentDate { get; set; }

		public string AddressName { get; set; }

        public Address Address { get; set; }

        public string SupplierName { get; set; }

        [Style(Description = "Не все КИЗы по документу отправлены в ИС Честный знак")]
        public virtual bool IsNotSendAll => CountSgtins + CountSendedSgtins < Quantity;

        public virtual bool SelectedForUpload
        {
            get => _selectedForUpload;
            set
            {
                if (SelectedForUpload != value)
                {
                    // Clearing the selection is always allowed. Setting it to true while
                    // CanSelectedForUpload is false is silently dropped, with no change
                    // notification.
                    if (!value || CanSelectedForUpload)
                        OnPropertyChanged(ref _selectedForUpload, value);
                }
            }
        }

        public virtual DateTime? AcceptDate { get; set; }

        public Contract.InventoryDocType TypeDoc { get; protected set; }

		/// <summary>
		/// Requires at least one unprocessed matching action, and either no request yet or a
		/// request that ended as Error, Refused or Ready.
		/// </summary>
		public virtual bool CanSelectedForUpload => CountSgtins > 0 && (RequestId == null ||
            Status == SgtinActionStatus.Error ||
            Status == SgtinActionStatus.Refused ||
            Status == SgtinActionStatus.Ready);

		public object Document { get; set; }

		public UploadDetail[] Details { get; set; }

        public SgtinActionStatus Status { get; set; }

		public int CountSgtins { get; set; }

        public int CountSendedSgtins { get; set; }

        public int Quantity { get; set; }

		public Guid? RequestId { get; set; }

        public Guid? RefusedId { get; set; }

        public Guid? Request702Id { get; set; }

        public int NumberShemaReturn { get; set; }

        // Every action of the item is excluded from the exchange, so the item is not listed.
        public bool Ignored { get; set; }

        // Refreshes every bound property after the item's fields were changed in place.
        public void NotifyUpdate()
        {
            OnPropertyChanged(string.Empty);
        }

        public override string ToString()
        {
            // Formats the document type description, its number and "от" followed by the date in
            // the current culture's short date pattern.
            return $"{TypeDoc.GetDescription()} {DocumentNumber} от {DocumentDate:d}";
        }
	}
}
