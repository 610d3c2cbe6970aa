/*
 * Models one scanned marking code, either a unit code (SGTIN) or a transport-package code (SSCC),
 * tied to one document and document line, and moves it through its life: capture and validation,
 * confirmation, stock reservation, sending, acceptance or refusal, return and SSCC unpacking. The
 * constructors fill the document context from the line type, and CreateSgtinAction chooses among
 * them by the runtime type of a line. Confirm/Unconfirm and SetReady/UnsetReady change the row's
 * own flags, while Save, Update and Hide persist it and announce each change with a
 * DbChangedMessage on Env.Current.Bus. Static workflows group rows by (TypeDoc, DocId):
 * ToWaitConfirmSgtin reserves stock before sending, and ConfirmSgtins creates or binds Sgtin
 * records, unpacks SSCC contents and releases displacement reservations afterwards. Most
 * persistence steps exist twice, once for NHibernate.ISession and once for ISessionAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Config;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.ViewModels;
using Common.NHibernate;
using Common.Tools;
using NHibernate.Linq;

namespace DrateMex.Net.Client.Models.Inventory
{
    public class SgtinAction : BaseSync2
    {
        /// <summary>
        /// Unit code: exactly 14 digits followed by exactly 13 characters, each of which is a
        /// character from '!' to '/', a digit, a Latin letter or '_'. Whitespace is not allowed, so
        /// callers must trim first.
        /// </summary>
        private static Regex sgtinReg = new Regex(@"^[0-9]{14}[!-&%-/0-9A-Z_a-z]{13}$");
        /// <summary>
        /// Looser variant: 14 digits, then 13 characters from the ASCII range '!'..'z'. This range
        /// also admits characters such as ':', '@', '[' and '`', which sgtinReg rejects.
        /// </summary>
        private static Regex sgtinRegWater = new Regex(@"^[0-9]{14}[!-z]{13}$");
        /// <summary>
        /// Group 2 holds the 18-digit body, and an optional "00" prefix is allowed in front of it.
        /// An 18-digit code matches, and so does a 20-digit code that starts with 00. A 20-digit
        /// code with any other start fails.
        /// </summary>
        private static Regex ssccReg = new Regex(@"^(0{2})?([0-9]{18})$");

        public SgtinAction()
        {
        }

        /// <summary>
        /// Shared validating constructor that most line-specific constructors chain to. The code is
        /// trimmed first, so " 0460…  " is stored without spaces. A null or blank code, or one that
        /// fails sgtinReg, raises EndUserException before any document fields are set.
        /// </summary>
        public SgtinAction(string sgtin) : this()
        {
            sgtin = sgtin?.Trim();
            if (string.IsNullOrEmpty(sgtin))
            {
                throw new EndUserException("КИЗ (код маркировки) не указан.");
            }

            if (!IsMatchSgtin(sgtin))
            {
                throw new EndUserException($"Код \"{sgtin}\" не является КИЗ (кодом маркировки). Если Вы уверены, что сканируете КИЗ проверьте настройки Вашего сканера");
            }

            Sgtin = sgtin;
            IsNew = true;
        }

        /// <summary>
        /// Builds a sibling row for another code that takes over the document, line, SSCC, address,
        /// type and forward flag of an existing row. The new code is not trimmed or checked against
        /// sgtinReg here.
        /// </summary>
        public SgtinAction(string sgtin, SgtinAction item) : this()
        {
            if (item == null)
            {
                throw new EndUserException("КИЗ не выбран.");
            }

            DocId = item.DocId;
            Sgtin = sgtin;
            Sscc = item.Sscc;
            DocLineId = item.DocLineId;
            Address = item.Address;
            TypeDoc = item.TypeDoc;
            IsForwardWaybill = item.IsForwardWaybill;
            IsNew = true;
        }

        /// <summary>
        /// this(sgtin) runs first, so a bad code is reported before a missing document. DocLineId
        /// takes the line's TmpId, not its Id.
        /// </summary>
        public SgtinAction(string sgtin, BaseDoc doc, BaseLine line) : this(sgtin)
        {

            if (doc == null || line == null)
            {
                throw new EndUserException("Документ не выбран.");
            }

            DocId = doc.Id;
            DocLineId = line.TmpId;
            Address = doc.Address;
            TypeDoc = doc.GetDocType();

            // A waybill line must already be saved (non-empty Id) before codes can be attached to
            // it. Its accept type decides IsForwardWaybill.
            if (line is WaybillLine waybillLine)
            {
                if (line.Id == Guid.Empty)
                {
                    throw new Exception("Строка накладной не сохранена.");
                }

                IsForwardWaybill = waybillLine.AcceptType == AcceptType.Forward;
            }
        }

        /// <summary>
        /// Neither doc nor line is null-checked here. TypeDoc is Inventory, unlike the
        /// Inventory2Line constructor, which uses Inventory2.
        /// </summary>
        public SgtinAction(string sgtin, Inventory2Doc doc, Inventory2Line line) : this(sgtin)
        {
            DocId = doc.Id;
            Address = doc.Address;
            TypeDoc = InventoryDocType.Inventory;
            DocLineId = line.TmpId;
        }

        /// <summary>
        /// SSCC constructor. It does not chain to this(sgtin), so Sgtin stays null, which is
        /// exactly what makes IsSscc true. The waybill argument is dereferenced without a null
        /// check.
        /// </summary>
        public SgtinAction(string sscc, Waybill waybill, bool isForwardWaybill = false)
        {
            sscc = sscc?.Trim();
            if (string.IsNullOrEmpty(sscc))
            {
                throw new EndUserException("Код SSCC (код третичной упаковки) не указан.");
            }

            // Validation is on the trimmed value. Any accepted prefix is kept, so a 20-digit "00…"
            // code is stored as given, and NormalizeSscc is the method that strips that prefix.
            if (!IsMatchSscc(sscc))
            {
                throw new EndUserException($"Код \"{sscc}\" не является SSCC (кодом третичной упаковки).");
            }

            Sscc = sscc;
            DocId = waybill.Id;
            Address = waybill.Address;
            TypeDoc = InventoryDocType.Waybill;
            IsForwardWaybill = isForwardWaybill;
            IsNew = true;
        }

        /// <summary>
        /// The line must be non-null and saved. The row is forward when the caller asks for it or
        /// when the line itself has AcceptType.Forward.
        /// </summary>
        public SgtinAction(string sgtin, WaybillLine waybillLine, bool isForwardWaybill = false) : this(sgtin)
        {
            if (waybillLine == null)
            {
                throw new EndUserException("Строка накладной не выбрана.");
            }

            if (waybillLine.Id == Guid.Empty)
            {
                throw new Exception("Строка накладной не сохранена.");
            }

            DocId = waybillLine.Waybill.Id;
            DocLineId = waybillLine.TmpId;
            Address = waybillLine.Waybill.Address;
            TypeDoc = InventoryDocType.Waybill;
            IsForwardWaybill = isForwardWaybill || waybillLine.AcceptType == AcceptType.Forward;
        }

        /// <summary>
        /// For a displacement the destination address is recorded, because the code is being
        /// received at the target location.
        /// </summary>
        public SgtinAction(string sgtin, DisplacementLine displacementLine) : this(sgtin)
        {
            if (displacementLine == null)
            {
                throw new EndUserException("Строка документа перемещения не выбрана.");
            }

            DocId = displacementLine.Doc.Id;
            DocLineId = displacementLine.TmpId;
            // DstAddress rather than a plain Address: the row belongs to where the goods arrive.
            Address = displacementLine.Doc.DstAddress;
            TypeDoc = InventoryDocType.Displacement;
        }

        /// <summary>
        /// Inventory2 counterpart; it reaches the document through the line (line.Doc) rather than
        /// through a separate argument.
        /// </summary>
        public SgtinAction(string sgtin, Inventory2Line inventory2Line) : this(sgtin)
        {
            if (inventory2Line == null)
            {
                throw new EndUserException("Строка инвентаризации не выбрана.");
            }

            DocId = inventory2Line.Doc.Id;
            DocLineId = inventory2Line.TmpId;
            Address = inventory2Line.Doc.Address;
            TypeDoc = InventoryDocType.Inventory2;
        }

        /// <summary>
        /// Moves a marking line's codes to another line: CopyLineToLine creates copies on newLine,
        /// then DeleteDocumentLine hides the originals. Lines that are not marked are left
        /// untouched.
        /// </summary>
        public static void Move(NHibernate.ISession session, BaseLine line, BaseLine newLine)
        {
            if (!line.IsMarking)
            {
                return;
            }

            // The copy has to happen before the delete, because DeleteDocumentLine hides the
            // source rows that the copy still needs to read.
            CopyLineToLine(session, line, newLine);
            DeleteDocumentLine(session, line);
        }

        /// <summary>
        /// Async twin of the sync Move; it performs the same copy and hide steps in the same order.
        /// </summary>
        public static async Task Move(ISessionAsync session, BaseLine line, BaseLine newLine)
        {
            if (!line.IsMarking)
            {
                return;
            }

            await CopyLineToLine(session, line, newLine);
            await DeleteDocumentLine(session, line);
        }

        /// <summary>
        /// Check, write-off, return, shipping, reassessment and unpacking rows are all created with
        /// ReserveStatus NoNeed. The reservation code only reserves rows marked NeedCreate, so
        /// these rows never take part in stock reservation.
        /// </summary>
        public SgtinAction(string sgtin, CheckLine checkLine) : this(sgtin)
        {
            if (checkLine == null)
            {
                throw new EndUserException("Нет позиции чека.");
            }

            DocId = checkLine.Doc.Id;
            DocLineId = checkLine.TmpId;
            Address = checkLine.Doc.Address;
            TypeDoc = InventoryDocType.Check;
            ReserveStatus = SgtinActionReserveStatus.NoNeed;
        }

        public SgtinAction(string sgtin, WriteoffLine writeLine) : this(sgtin)
        {
            if (writeLine == null)
            {
                throw new EndUserException("Строка документа списания не выбрана.");
            }

            DocId = writeLine.Doc.Id;
            DocLineId = writeLine.TmpId;
            Address = writeLine.Doc.Address;
            TypeDoc = InventoryDocType.Writeoff;
            ReserveStatus = SgtinActionReserveStatus.NoNeed;
        }

        public SgtinAction(string sgtin, ReturnLine returnLine) : this(sgtin)
        {
            if (returnLine == null)
            {
                throw new EndUserException("Строка документа возврат поставщику не выбрана.");
            }

            DocId = returnLine.Doc.Id;
            DocLineId = returnLine.TmpId;
            Address = returnLine.Doc.Address;
            TypeDoc = InventoryDocType.ReturnDoc;
            ReserveStatus = SgtinActionReserveStatus.NoNeed;
        }

        public SgtinAction(string sgtin, ShippingLine shippingLine) : this(sgtin)
        {
            if (shippingLine == null)
            {
                throw new EndUserException("Строка документа расходной накладной не выбрана.");
            }

            DocId = shippingLine.Doc.Id;
            DocLineId = shippingLine.TmpId;
            Address = shippingLine.Doc.Address;
            TypeDoc = InventoryDocType.Shipping;
            ReserveStatus = SgtinActionReserveStatus.NoNeed;
        }

        public SgtinAction(string sgtin, ReassessmentLine reassessmentLine) : this(sgtin)
        {
            if (reassessmentLine == null)
            {
                throw new EndUserException("Строка документа переоценки не выбрана.");
            }

            DocId = reassessmentLine.Doc.Id;
            DocLineId = reassessmentLine.TmpId;
            Address = reassessmentLine.Doc.Address;
            TypeDoc = InventoryDocType.Reassessment;
            ReserveStatus = SgtinActionReserveStatus.NoNeed;
        }

        /// <summary>
        /// Unpacking rows differ from the other line types in one respect: they start already
        /// confirmed.
        /// </summary>
        public SgtinAction(string sgtin, UnpackingLine unpackingLine) : this(sgtin)
        {
            if (unpackingLine == null)
            {
                throw new EndUserException("Строка документа распаковки не выбрана.");
            }

            DocId = unpackingLine.Doc.Id;
            DocLineId = unpackingLine.TmpId;
            Address = unpackingLine.Doc.Address;
            TypeDoc = InventoryDocType.Unpacking;
            ReserveStatus = SgtinActionReserveStatus.NoNeed;
            // The protected setter is used directly here, so Confirm()'s checks and its New→Ready
            // status change are bypassed, and Status stays New.
            Confirmed = true;
        }

        /// <summary>
        /// Dispatches on the exact runtime type (GetType() ==), so a subclass of one of these line
        /// types does not match and falls through to NotImplementedException.
        /// </summary>
        public static SgtinAction CreateSgtinAction(string sgtin, BaseLine line)
        {
            if (line.GetType() == typeof(CheckLine))
            {
                return new SgtinAction(sgtin, line as CheckLine);
            }

            if (line.GetType() == typeof(WriteoffLine))
            {
                return new SgtinAction(sgtin, line as WriteoffLine);
            }

            if (line.GetType() == typeof(ReturnLine))
            {
                return new SgtinAction(sgtin, line as ReturnLine);
            }

            if (line.GetType() == typeof(ShippingLine))
            {
                return new SgtinAction(sgtin, line as ShippingLine);
            }

            if (line.GetType() == typeof(ReassessmentLine))
            {
                return new SgtinAction(sgtin, line as ReassessmentLine);
            }

            if (line.GetType() == typeof(UnpackingLine))
            {
                return new SgtinAction(sgtin, line as UnpackingLine);
            }

            if (line.GetType() == typeof(DisplacementLine))
            {
                return new SgtinAction(sgtin, line as DisplacementLine);
            }

            if (line.GetType() == typeof(Inventory2Line))
            {
                return new SgtinAction(sgtin, line as Inventory2Line);
            }

            // Quarantine lines use the generic BaseDoc/BaseLine constructor, with the document
            // taken from line.Owner.
            if (line.GetType() == typeof(QuarantineLine))
            {
                return new SgtinAction(sgtin, line.Owner, line);
            }

            // Any other line type, including WaybillLine, has no branch here and raises this
            // exception.
            throw new NotImplementedException();
        }

        public virtual Guid Id { get; set; }
        public virtual string Sgtin { get; set; }

        [Ignore]
        public virtual string RawSgtin { get; set; }
        [Ignore]
        public virtual Sgtin SgtinRef { get; set; }
        public virtual string Sscc { get; set; }

        /// <summary>
        /// Only valid for unit-code rows: it takes the first 14 characters of Sgtin, so Sgtin must
        /// be non-null and at least 14 characters long.
        /// </summary>
        [Ignore]
        public virtual string Gtin => Sgtin.Substring(0, 14);

        public virtual Guid DocId { get; set; }

        public virtual Guid DocLineId { get; set; }

        public virtual InventoryDocType TypeDoc { get; set; }

        /// <summary>
        /// Set only by constructors. In Unconfirm it decides whether an unconfirmed row is kept for
        /// re-sending or hidden.
        /// </summary>
        public virtual bool IsForwardWaybill { get; protected set; }

        /// <summary>
        /// Not stored: derived from IsSscc, so any row without a unit code counts as SSCC.
        /// </summary>
        [Ignore]
        public virtual bool IsSgtin => !IsSscc;

        /// <summary>
        /// An SSCC row is recognised by having no unit code at all, not by the content of Sscc.
        /// </summary>
        [Ignore]
        [Style(Description = "Код SSCC")]
        public virtual bool IsSscc => String.IsNullOrEmpty(Sgtin);

        private bool _confirmed;

        [Ignore]
        [Style(Description = "Двойные КИЗ")]
        public virtual bool IsGtinsDouble { get; set; }

        /// <summary>
        /// True only for a confirmed row that is not flagged as a duplicate.
        /// </summary>
        [Ignore]
        [Style]
        public virtual bool IsGtinsOK => !IsGtinsDouble && Confirmed;

        private SgtinActionStatus _status = SgtinActionStatus.New;

        public virtual Address Address { get; set; }

        /// <summary>
        /// Status and Confirmed go through OnPropertyChanged so that bound views refresh when they
        /// change.
        /// </summary>
        public virtual SgtinActionStatus Status
        {
            get => _status;
            set => OnPropertyChanged(ref _status, value);
        }

        public virtual bool Confirmed
        {
            get => _confirmed;
            protected set => OnPropertyChanged(ref _confirmed, value);
        }

        public virtual bool CreatedSgtin { get; set; }

        public virtual SgtinActionReserveStatus ReserveStatus { get; set; }

        public virtual Guid? RequestId { get; set; }

        public virtual Guid? Request702Id { get; set; }

        public virtual DateTime? DateSend { get; set; }

        public virtual Guid? ConfirmId { get; set; }

        public virtual DateTime? DateConfirm { get; set; }

        public virtual Guid? RefusedId { get; set; }

        public virtual DateTime? DateRefused { get; set; }

        /// <summary>
        /// A row counts as sent when RequestId is set and Status is one of Sent, Received,
        /// Processed or SsccUnpacked. Status Ready or Error with a RequestId does not count. Save,
        /// Confirm and Unconfirm refuse to act on sent rows.
        /// </summary>
        [Ignore]
        public virtual bool IsSendToMarking => RequestId != null && (Status == SgtinActionStatus.Sent ||
            Status == SgtinActionStatus.Received || Status == SgtinActionStatus.Processed || Status == SgtinActionStatus.SsccUnpacked);

        [Ignore]
        public virtual bool IsConfirmed => ConfirmId != null;

        /// <summary>
        /// Chooses which code to show in messages; SSCC rows have no Sgtin.
        /// </summary>
        [Ignore]
        public virtual string SgtinOrSscc => IsSscc ? Sscc : Sgtin;

        [Ignore]
        public virtual string StrictAccounting { get; set; }

        /// <summary>
        /// Marks the row as confirmed. It raises EndUserException when the row is already confirmed
        /// or already sent.
        /// </summary>
        public virtual void Confirm()
        {
            if (Confirmed)
            {
                throw new EndUserException($"КИЗ '{SgtinOrSscc}' подтвержден!");
            }

            if (IsSendToMarking)
            {
                throw new EndUserException($"КИЗ '{SgtinOrSscc}' отправлен в ИС Честный знак!");
            }

            Confirmed = true;

            // Waybill and displacement rows stay New at this point. They reach Ready later,
            // through ToWaitConfirmSgtin, after stock has been reserved for them. Every other
            // document type goes straight to Ready.
            if (Status == SgtinActionStatus.New && TypeDoc != InventoryDocType.Waybill && TypeDoc != InventoryDocType.Displacement)
            {
                Status = SgtinActionStatus.Ready;
            }

            // A row that has never been saved skips the IsNew flag. Save still persists it,
            // because it is now Confirmed.
            if (Id == Guid.Empty)
                return;

            IsNew = true;
        }

        /// <summary>
        /// Reverse of Confirm, with the same guards. Ready goes back to New, except for waybill and
        /// displacement rows, which keep their status.
        /// </summary>
        public virtual void Unconfirm()
        {
            if (!Confirmed)
            {
                throw new EndUserException($"КИЗ '{SgtinOrSscc}' не подтвержден!");
            }

            if (IsSendToMarking)
            {
                throw new EndUserException($"КИЗ '{SgtinOrSscc}' отправлен в ИС Честный знак!");
            }

            Confirmed = false;
            if (Status == SgtinActionStatus.Ready && TypeDoc != InventoryDocType.Waybill && TypeDoc != InventoryDocType.Displacement)
            {
                Status = SgtinActionStatus.New;
            }

            // Forward-waybill rows stay visible after unconfirming, because AddSgtin needs an
            // existing row for forward lines. All other rows are hidden.
            if (IsForwardWaybill)
            {
                IsNew = true;
            }
            else
            {
                Hide();
            }
        }

        /// <summary>
        /// Only a row in New can become Ready; any other status raises EndUserException.
        /// ToWaitConfirmSgtin therefore needs every row it is given to still be New.
        /// </summary>
        public virtual void SetReady()
        {
            if (Status != SgtinActionStatus.New)
            {
                throw new EndUserException($"КИЗ '{SgtinOrSscc}' уже готов к отправке");
            }

            Status = SgtinActionStatus.Ready;
            IsNew = true;
        }

        /// <summary>
        /// The change is persisted only if Save's guards allow it: the row must not be sent, and it
        /// must not be both unsaved and unconfirmed.
        /// </summary>
        public virtual void SetReady(NHibernate.ISession session)
        {
            SetReady();
            Save(session);
        }

        public virtual Task SetReady(ISessionAsync sessionAsync)
        {
            SetReady();
            return Save(sessionAsync);
        }

        /// <summary>
        /// Returns any non-New status to New. Calling it on a row that is already New raises
        /// EndUserException.
        /// </summary>
        public virtual void UnsetReady()
        {
            if (Status == SgtinActionStatus.New)
            {
                throw new EndUserException($"КИЗ '{SgtinOrSscc}' уже снят к отправке");
            }

            Status = SgtinActionStatus.New;
            IsNew = true;
        }

        public virtual void UnsetReady(NHibernate.ISession session)
        {
            UnsetReady();
            Save(session);
        }

        /// <summary>
        /// Guarded save. Rows already sent are never rewritten. A row that has never been stored
        /// and is not confirmed is skipped, so unconfirmed scans do not create database rows.
        /// </summary>
        public virtual void Save(NHibernate.ISession session)
        {
            if (IsSendToMarking)
            {
                return;
            }

            if (Id == Guid.Empty && !Confirmed)
                return;

            IsNew = true;
            session.SaveOrUpdate(this);
            // Listeners receive the type and the row Id. The Id is read after SaveOrUpdate, so a
            // newly inserted row reports its assigned Id.
            Env.Current?.Bus?.SendMessage<DbChangedMessage>(new DbChangedMessage(typeof(SgtinAction), null, new object[] { Id }));
        }

        /// <summary>
        /// Hides the row in memory, then saves it through the guarded Save. A sent row is therefore
        /// hidden in memory but not persisted.
        /// </summary>
        public override void Hide(NHibernate.ISession session)
        {
            Hide();
            Save(session);
        }

        public override Task Hide(ISessionAsync session)
        {
            Hide();
            return Save(session);
        }

        /// <summary>
        /// Hides the confirmed rows of one line of a document and returns them. Each row goes
        /// through Hide(ISessionAsync), so rows already sent change only in memory.
        /// </summary>
        public static async Task<List<SgtinAction>> HideAllConfirmedForDocLine(ISessionAsync session, BaseDoc doc,
            Guid lineId)
        {
            var sgtinActions =
                await SgtinAction.LoadSgtinActions(session, doc)
                    .Where(x => x.DocLineId == lineId && x.Confirmed)
                    .ToList();

            foreach (var sgtinAction in sgtinActions)
            {
                await sgtinAction.Hide(session);
            }

            return sgtinActions;
        }

        /// <summary>
        /// skipValidateSend lets the SSCC unpack step store rows that already count as sent.
        /// Without it those status changes would be dropped silently.
        /// </summary>
        public virtual async Task Save(ISessionAsync sessionAsync, bool skipValidateSend = false)
        {
            if (!skipValidateSend && IsSendToMarking)
            {
                return;
            }

            if (Id == Guid.Empty && !Confirmed)
                return;

            IsNew = true;
            await sessionAsync.Save(this);
            Env.Current?.Bus?.SendMessage<DbChangedMessage>(new DbChangedMessage(typeof(SgtinAction), null,
                new object[] { Id }));
        }

        /// <summary>
        /// Unlike Save, Update has no guards: sent and unconfirmed rows are written as well.
        /// </summary>
        public virtual void Update(NHibernate.ISession session)
        {
            IsNew = true;
            session.Update(this);
            Env.Current?.Bus?.SendMessage<DbChangedMessage>(new DbChangedMessage(typeof(SgtinAction), null, new object[] { Id }));
        }

        /// <summary>
        /// Async update; it goes through sessionAsync.Save and likewise has no guards.
        /// </summary>
        public virtual async Task Update(ISessionAsync sessionAsync)
        {
            IsNew = true;
            await sessionAsync.Save(this);
            Env.Current?.Bus?.SendMessage<DbChangedMessage>(new DbChangedMessage(typeof(SgtinAction), null,
                new object[] { Id }));
        }

        /// <summary>
        /// Returns a sent row to Ready by clearing RequestId, DateSend, ConfirmId and DateConfirm,
        /// and saves it without Save's guards. Request702Id and the refusal fields are kept.
        /// </summary>
        public virtual async Task Reset391Shema(ISessionAsync sessionAsync)
        {
            IsNew = true;
            RequestId = null;
            DateSend = null;
            ConfirmId = null;
            DateConfirm = null;
            Status = SgtinActionStatus.Ready;
            await sessionAsync.Save(this);
            Env.Current?.Bus?.SendMessage<DbChangedMessage>(new DbChangedMessage(typeof(SgtinAction), null,
                new object[] { Id }));
        }

        /// <summary>
        /// Records that the row went out in request documentId. It does nothing when the row is
        /// already Sent. A previous Error also clears Request702Id, and any earlier refusal link is
        /// dropped.
        /// </summary>
        public virtual void Sended(Guid documentId)
        {
            if (Status == SgtinActionStatus.Sent)
            {
                return;
            }

            if (Status == SgtinActionStatus.Error)
            {
                Request702Id = null;
            }

            Status = SgtinActionStatus.Sent;
            DateSend = SystemTime2.Now();
            RequestId = documentId;
            RefusedId = null;
            IsNew = true;
        }

        /// <summary>
        /// Records a refusal by request documentId; a row that is already Refused is left as it is.
        /// </summary>
        public virtual void Refused(Guid documentId)
        {
            if (Status == SgtinActionStatus.Refused)
            {
                return;
            }
            Status = SgtinActionStatus.Refused;
            DateRefused = SystemTime2.Now();
            RefusedId = documentId;
            IsNew = true;
        }

        /// <summary>
        /// Moves a refused or received row into ReturnDoc status. docId is stored in RefusedId,
        /// which is where UnReturnDoc later finds these rows.
        /// </summary>
        public virtual void ReturnDoc(Guid? docId = null)
        {
            if (Status != SgtinActionStatus.Refused && Status != SgtinActionStatus.Received)
            {
                throw new EndUserException(
                    "Сформировать возврат, можно только для КИЗов по которым получен отказ");
            }

            Status = SgtinActionStatus.ReturnDoc;
            RefusedId = docId;
            DateRefused = SystemTime2.Now();
            IsNew = true;
        }

        /// <summary>
        /// Undoes a return document. Waybill rows that were moved to ReturnDoc under
        /// returnDoc.HsDocumentId go back to Refused, and marking lines get stock reservations
        /// again for rows that still need one.
        /// </summary>
        public static async Task UnReturnDoc(ISessionAsync sessionAsync, ReturnDoc returnDoc)
        {
            // Without a HsDocumentId the return document never linked any rows, so there is
            // nothing to undo.
            if (returnDoc.HsDocumentId == null)
                return;

            var sgtinActions = await sessionAsync.Query<SgtinAction>()
                .Where(x => x.RefusedId == returnDoc.HsDocumentId && x.TypeDoc == InventoryDocType.Waybill &&
                            x.Status == SgtinActionStatus.ReturnDoc).ToList();

            // Rows are matched to a return line by comparing their DocLineId with the return
            // line's Id.
            foreach (var line in returnDoc.Lines.Where(x => x.IsMarking))
            {
                var reserveLines = sgtinActions.Where(x => x.ReserveStatus == SgtinActionReserveStatus.NeedCreate &&
                                                           x.DocLineId == line.Id).ToList();

                if (reserveLines.Any())
                {
                    // One WaitConfirmSgtin record covers all the matching rows. For example, 3
                    // NeedCreate rows on a line give WaitConfirmSgtin(3), and those rows are then
                    // flagged Reserved so they are not counted again.
                    await sessionAsync.Save(line.Stock.WaitConfirmSgtin(reserveLines.Count));
                    await sessionAsync.Save(line.Stock);

                    reserveLines.Each(x => x.ReserveStatus = SgtinActionReserveStatus.Reserved);
                }
            }

            // The status change applies to every loaded row, including rows whose line is not a
            // marking line.
            sgtinActions.Each(x => x.Status = SgtinActionStatus.Refused);
            await sessionAsync.SaveEach(sgtinActions);

            // Only the in-memory document is changed here; saving returnDoc is left to the caller.
            returnDoc.HsDocumentId = null;
        }

        /// <summary>
        /// Clears the sending state of every visible row of a return document: Ready status, no 702
        /// request, no send or refusal data. Save then stores each row, because Ready rows do not
        /// count as sent.
        /// </summary>
        public static async Task ResetSendingHS(ISessionAsync sessionAsync, ReturnDoc returnDoc)
        {
            var sgtinActions = await sessionAsync.Query<SgtinAction>()
                .Where(x => x.DocId == returnDoc.Id && x.TypeDoc == InventoryDocType.ReturnDoc && !x.Hidden).ToList();

            foreach (var x in sgtinActions)
            {
                x.Status = SgtinActionStatus.Ready;
                x.Request702Id = null;
                x.DateSend = null;
                x.DateRefused = null;
                x.RefusedId = null;
                await x.Save(sessionAsync);
                Env.Current?.Bus?.SendMessage<DbChangedMessage>(new DbChangedMessage(typeof(SgtinAction), null,
                    new object[] { x.Id }));
            }
        }

        /// <summary>
        /// Marks the row as accepted under documentId. A row that is already Processed keeps its
        /// original ConfirmId and date.
        /// </summary>
        public virtual void Confirm(Guid documentId)
        {
            if (Status == SgtinActionStatus.Processed)
            {
                return;
            }

            Status = SgtinActionStatus.Processed;
            ConfirmId = documentId;
            DateConfirm = SystemTime2.Now();
            DateRefused = null;
            RefusedId = null;
            IsNew = true;
        }

        /// <summary>
        /// Confirms an SSCC and switches its TypeDoc to BeforeUnpacking with status Ready. The next
        /// ConfirmSgtins pass sends such rows to ConfirmSsccUnpack.
        /// </summary>
        public virtual void ConfirmSscc(Guid documentId)
        {
            Status = SgtinActionStatus.Ready;
            ConfirmId = documentId;
            // Changing the type also changes which rows GetSgtinsBySscc matches, since it compares
            // TypeDoc.
            TypeDoc = InventoryDocType.BeforeUnpacking;
            DateConfirm = SystemTime2.Now();
            DateRefused = null;
            RefusedId = null;
            IsNew = true;
        }

        public static bool IsMatchSgtin(string sgtin)
        {
            return sgtinReg.IsMatch(sgtin);
        }

        public static bool IsMatchSgtinWater(string sgtin)
        {
            return sgtinRegWater.IsMatch(sgtin);
        }

        public static bool IsMatchSscc(string code)
        {
            return ssccReg.IsMatch(code);
        }

        /// <summary>
        /// Returns the 18-digit body of an SSCC. "00" followed by 18 digits gives the 18 digits; an
        /// 18-digit code comes back unchanged; anything else raises EndUserException.
        /// </summary>
        public static string NormalizeSscc(string sscc)
        {
            var match = ssccReg.Match(sscc);
            if (!match.Success)
                throw new EndUserException($"Код '{sscc}' не является кодом SSCC (кодом третичной упаковки).");
            return match.Groups[2].Value;
        }

        /// <summary>
        /// True when some confirmed row has no RequestId yet and is not Processed. The check covers
        /// all documents.
        /// </summary>
        public static bool WaitToSend(NHibernate.ISession s)
        {
            return s.Query<SgtinAction>().Where(x => x.RequestId == null && x.Confirmed && x.Status != SgtinActionStatus.Processed).Any();
        }

        /// <summary>
        /// The document query is deferred, so callers can add filters before it runs in the
        /// database.
        /// </summary>
        public static IQueryable<SgtinAction> LoadSgtinActions(NHibernate.ISession s, BaseDoc doc)
        {
            return s.Query<SgtinAction>().Where(x => x.DocId == doc.Id);
        }

        public static IQueryableAsync<SgtinAction> LoadSgtinActions(ISessionAsync sessionAsync, BaseDoc doc)
        {
            return sessionAsync.Query<SgtinAction>().Where(x => x.DocId == doc.Id);
        }

        /// <summary>
        /// Line-level queries compare DocLineId with line.Id.
        /// </summary>
        public static IQueryable<SgtinAction> LoadSgtinActions(NHibernate.ISession s, BaseLine line)
        {
            return s.Query<SgtinAction>().Where(x => x.DocLineId == line.Id);
        }

        public static IQueryableAsync<SgtinAction> LoadSgtinActions(ISessionAsync sessionAsync, BaseLine line)
        {
            return sessionAsync.Query<SgtinAction>().Where(x => x.DocLineId == line.Id);
        }

        public static IQueryableAsync<SgtinAction> LoadSgtinActions(ISessionAsync sessionAsync, WaybillLine line)
        {
            return sessionAsync.Query<SgtinAction>().Where(x => x.DocLineId == line.Id);
        }

        /// <summary>
        /// IsSendToMarking is a computed property, so all rows of the document are loaded and the
        /// test runs in memory.
        /// </summary>
        public static bool HasSendSgtins(NHibernate.ISession s, BaseDoc doc)
        {
            return LoadSgtinActions(s, doc).ToList().Any(x => x.IsSendToMarking);
        }

        public static async Task<bool> HasSendSgtins(ISessionAsync s, BaseDoc doc)
        {
            var sgtinActions = await LoadSgtinActions(s, doc).ToList();
            return sgtinActions.Any(x => x.IsSendToMarking);
        }

        /// <summary>
        /// Mirrors IsSscc in a form the query can translate: confirmed rows with no unit code and
        /// an SSCC value.
        /// </summary>
        public static bool HasSscc(NHibernate.ISession s, BaseDoc doc)
        {
            return LoadSgtinActions(s, doc).Where(x => x.Confirmed && x.Sgtin == null && x.Sscc != null).Any();
        }

        /// <summary>
        /// Checks whether a code that is about to be used in doc already arrived at the stock's
        /// address through a waybill or a displacement, and whether that arrival was reported. It
        /// returns "" when there is nothing to report, and a warning text when the arrival is
        /// confirmed locally but not yet sent. New, Sent, Error and Refused arrivals raise
        /// EndUserException.
        /// </summary>
        public static async Task<string> CheckSgtin(ISessionAsync sessionAsync, BaseDoc doc, string sgtin, Stock stock)
        {
            // An invalid code or a missing document raises a plain Exception with no message, not
            // an EndUserException.
            if (!(IsMatchSgtin(sgtin) && doc != null))
            {
                throw new Exception();
            }

            // Only the first matching arrival row is examined, and the match is by address, not by
            // stock.
            var existingSgtinAction = await sessionAsync.Query<SgtinAction>().FirstOrDefault(x => x.Sgtin == sgtin && x.Address.Id == stock.Address.Id && (x.TypeDoc == InventoryDocType.Waybill || x.TypeDoc == InventoryDocType.Displacement));
            if (existingSgtinAction == null)
            {
                return "";
            }

            // These builders hold the label and number of the arrival document, which are embedded
            // in the Ready warning.
            System.Text.StringBuilder TypeDoc = new System.Text.StringBuilder("");
            System.Text.StringBuilder NumberDoc = new System.Text.StringBuilder("");
            if (existingSgtinAction.TypeDoc == InventoryDocType.Waybill)
            {
                TypeDoc.Append("Приходная накладкая");
                var waybill = await sessionAsync.Query<Waybill>().FirstOrDefault(x => x.Id == existingSgtinAction.DocId);
                NumberDoc.Append(waybill?.ProviderDocumentId);
            }
            else
            {
                TypeDoc.Append("Накладкая перемещения");
                var displacementDoc = await sessionAsync.Query<DisplacementDoc>().FirstOrDefault(x => x.Id == existingSgtinAction.DocId);
                NumberDoc.Append(displacementDoc?.NumberDoc);
            }

            if (existingSgtinAction != null)
            {
                // Status New means the arrival was never confirmed, and the code is rejected.
                // Inventory2 and Order documents get inventory-specific wording.
                if (existingSgtinAction.Status == SgtinActionStatus.New)
                {
                    if (doc.GetDocType() == InventoryDocType.Inventory2 || doc.GetDocType() == InventoryDocType.Order)
                    {
                        throw new EndUserException($"КИЗ {sgtin} не был поставлен на приход, " +
                            $"вы не можете добавить в документ инвентаризации данный КИЗ. " +
                            $"Данная партия не является партией строгого учета КИЗ, сканирование КИЗ не обязательно для данной партии. " +
                            $"Если вы хотите добавить данный КИЗ в документ инвентаризации, то перед этим вам необходимо поставить данный КИЗ на приход и выгрузить" +
                            $" его в Честный Знак.");
                    }
                    else
                    {
                        throw new EndUserException($"КИЗ {sgtin} не был поставлен на приход, " +
                                                    $"вы не можете добавить в документ {doc.DisplayName} данный КИЗ." +
                                                    $"Перед добавлением данного КИЗа в документ {doc.DisplayName}, " +
                                                    $"вам необходимо поставить данный КИЗ на приход и выгрузить его в Честный Знак.");

                    }
                }
                else if (existingSgtinAction.Status == SgtinActionStatus.Ready)
                {
                    // A Ready arrival is only warned about: the text is returned, the code is not
                    // blocked, and the message asks for the named document to be sent first.
                    if (doc.GetDocType() == InventoryDocType.Inventory2 || doc.GetDocType() == InventoryDocType.Order)
                    {
                        return $"КИЗ {sgtin} не был отправлен в Честный Знак, " +
                            $"вы не можете добавить в документ инвентаризации данный КИЗ. " +
                            $"Данная партия не является партией строгого учета КИЗ, " +
                            $"сканирование КИЗ не обязательно для данной партии. " +
                            $"Если вы хотите добавить данный КИЗ в документ инвентаризации, то перед этим вам необходимо произвести выгрузку " +
                            $"документов {TypeDoc} №{NumberDoc} в Честный Знак";
                    }
                    else
                    {
                        return $"КИЗ {sgtin} не был отправлен в Честный Знак, " +
                            $" вы не можете добавить в документ {doc.DisplayName} данный КИЗ." +
                            $"Перед добавлением данного КИЗа в документ {doc.DisplayName}, " +
                            $"вам необходимо произвести выгрузку документов {TypeDoc} №{NumberDoc} в Честный Знак";
                    }
                }
                else if (existingSgtinAction.Status == SgtinActionStatus.Sent ||
                         existingSgtinAction.Status == SgtinActionStatus.Error ||
                         existingSgtinAction.Status == SgtinActionStatus.Refused)
                {
                    // Sent, Error and Refused arrivals are all reported as a refusal and block the
                    // code. Any other status (Processed, Received, …) falls through to the empty
                    // result.
                    if (doc.GetDocType() == InventoryDocType.Inventory2 || doc.GetDocType() == InventoryDocType.Order)
                    {
                        throw new EndUserException($"По КИЗу {sgtin} был получен отказ от Честного Знака, " +
                            $"вы не можете добавить в документ инвентаризации данный КИЗ. " +
                            $"Для выяснения причин отказа, полученного от Честного Знака, " +
                            $"по данному КИЗу, вам необходимо обратиться к поставщику.");
                    }
                    else
                    {
                        throw new EndUserException($"По КИЗу {sgtin} был получен отказ от Честного Знака, " +
                                                $"вы не можете добавить в документ {doc.DisplayName} данный КИЗ. " +
                                                $"Для выяснения причин отказа, полученного от Честного Знака, " +
                                                $"по данному КИЗу, вам необходимо обратиться к поставщику.");
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Looks up an earlier row for the same code and document type and rejects reuse. It
        /// returns the existing row, which is unconfirmed and on the same line, or null when none
        /// exists. Invalid input also returns null instead of throwing.
        /// </summary>
        public static async Task<SgtinAction> CheckExistsSgtin(ISessionAsync sessionAsync, BaseDoc doc, BaseLine line,
            string sgtin, bool checkOnlyCurrentDoc = false)
        {
            if (!IsMatchSgtin(sgtin) || line == null || doc == null)
                return null;

            // checkOnlyCurrentDoc narrows the search to doc; otherwise any document of the same
            // type matches.
            var sgtinAction = await sessionAsync.Query<SgtinAction>().FirstOrDefault(x =>
                x.Sgtin == sgtin && x.TypeDoc == doc.GetDocType() &&
                (!checkOnlyCurrentDoc || x.DocId == doc.Id));
            if (sgtinAction != null)
            {
                // The code was used in another document of this type. It may be reused only in a
                // waybill or return document, and only when a visible return-to-supplier row
                // exists for it.
                if (sgtinAction.DocId != doc.Id)
                {
                    var docOther = await BaseDoc.GetDocument(sessionAsync, sgtinAction.TypeDoc, sgtinAction.DocId);
                    var returned = await sessionAsync.Query<SgtinAction>().FirstOrDefault(x =>
                        x.Sgtin == sgtin && x.TypeDoc == InventoryDocType.ReturnDoc &&
                        !x.Hidden);

                    // Outside waybills and return documents, or when the code has no return row,
                    // the reuse is rejected whenever the other document can still be loaded.
                    if ((doc.GetDocType() != InventoryDocType.Waybill && doc.GetDocType() != InventoryDocType.ReturnDoc) || returned == null)
                    {
                        if (docOther != null)
                        {
                            throw new EndUserException(
                                $"КИЗ (код маркировки) '{sgtin}' уже был учтен в документе {docOther.DisplayName} '{docOther.NumberDoc} от {docOther.Date}'");
                        }
                    }

                    // The return must be finished before reuse. Error, Refused, a Ready return
                    // that was never sent, or a Sent/Received return less than 7 days old (by
                    // DateSend) all block the code. For example, a return sent 3 days ago blocks
                    // it, while one sent 10 days ago does not.
                    if ((returned.Status == SgtinActionStatus.Error || returned.Status == SgtinActionStatus.Refused ||
                         ((returned.Status == SgtinActionStatus.Sent || returned.Status == SgtinActionStatus.Received) && returned.DateSend != null && Math.Abs(DateTime.Now.Subtract(returned.DateSend.Value).TotalDays) < 7) ||
                         (returned.Status == SgtinActionStatus.Ready && returned.DateSend == null)))
                    {
                        throw new EndUserException(
                            $"КИЗ (код маркировки) '{sgtin}' уже был учтен в документе {docOther.DisplayName} '{docOther.NumberDoc} от {docOther.Date}'. Необходимо выполнить возврат поставщику. Если документ отправлен в чз, то необходимо обратиться к поставщику");
                    }
                }

                // Within the current document, a code belongs to exactly one line.
                if (sgtinAction.DocLineId != line.Id)
                {
                    throw new EndUserException(
                        $"КИЗ (код маркировки) '{sgtin}' уже был учтен в текущем документе, для другой позиции");
                }

                // Returning the row here lets AddSgtin confirm it, so a row that is already
                // confirmed has to be rejected at this point.
                if (sgtinAction.Confirmed)
                {
                    throw new EndUserException($"КИЗ (код маркировки) '{sgtin}' уже был подтвержден!");
                }
            }

            return sgtinAction;
        }

        /// <summary>
        /// Unposts a waybill's codes: each confirmed row goes back to New, is unconfirmed (hidden
        /// unless forward) and is saved. The whole operation is refused as soon as any row of the
        /// waybill has been sent.
        /// </summary>
        public static void Unpost(NHibernate.ISession session, Waybill waybill)
        {
            if (HasSendSgtins(session, waybill))
            {
                throw new EndUserException("Распроведение невозможно, по документу КИЗ (коды маркировки) или коды " +
                    "SSCC (коды третичной упаковки) были отправлены в ИС Честный знак!");
            }

            // UnsetReady raises EndUserException for a row still in New, so every confirmed row of
            // the waybill has to be past New for this loop to complete.
            var sgtinActions = LoadSgtinActions(session, waybill).Where(x => x.Confirmed).ToList();
            foreach (var sgtinAction in sgtinActions)
            {
                sgtinAction.UnsetReady(session);
                sgtinAction.Unconfirm();
                sgtinAction.Save(session);
            }
        }

        /// <summary>
        /// Adds a scanned code to a line and confirms it, saving it when save is true. A code that
        /// fails the format check returns null, and CheckExistsSgtin raises EndUserException for a
        /// code that is already taken.
        /// </summary>
        public static async Task<SgtinAction> AddSgtin(ISessionAsync sessionAsync,
            BaseDoc doc,
            BaseLine line,
            string sgtin,
            bool save = true)
        {
            if (!IsMatchSgtin(sgtin))
                return null;

            var waybillLine = line as WaybillLine;
            var sgtinAction = await CheckExistsSgtin(sessionAsync, doc, line, sgtin);

            // Forward waybill lines may only confirm a row that already exists for the code. A
            // missing row raises EndUserException.
            if (waybillLine != null && waybillLine.AcceptType == AcceptType.Forward)
            {
                if (sgtinAction == null)
                {
                    throw new EndUserException(
                        $"Для позиции прямого подтверждения, должно быть проведено сопоставление с уведомлением об отгрузке!");
                }
            }
            else
            {
                // Every other line gets a freshly built row, even when CheckExistsSgtin returned
                // an unconfirmed row for this line.
                sgtinAction = new SgtinAction(sgtin, doc, line);
            }

            // The row is confirmed before the optional save. If save is false, the caller receives
            // a confirmed row that has not been persisted.
            sgtinAction.Confirm();

            if (save)
            {
                await sessionAsync.Save(sgtinAction);
            }
            return sgtinAction;
        }

        /// <summary>
        /// Loads a waybill with its lines and their stocks in one query, and requires it to be
        /// posted (Closed).
        /// </summary>
        private static Waybill LoadWaybill(NHibernate.ISession session, Guid id)
        {
            // The list is materialised before FirstOrDefault so that NHibernate does not apply a
            // row limit to the joined collection fetch, which could truncate Lines.
            var waybill = session.Query<Waybill>()
                .FetchMany(x => x.Lines)
                .ThenFetch(x => x.Stock)
                .Where(x => x.Id == id)
                .ToList()
                .FirstOrDefault();

            if (waybill == null)
            {
                throw new Exception("Не удалось обнаружить накладную");
            }

            if (waybill.Status != WaybillStatus.Closed)
            {
                throw new Exception("Накладная должна быть проведена!");
            }

            return waybill;
        }

        /// <summary>
        /// Async twin with the same eager fetch and the same Closed requirement.
        /// </summary>
        private static async Task<Waybill> LoadWaybill(ISessionAsync sessionAsync, Guid id)
        {
            var waybills = await sessionAsync.Query<Waybill>().FetchMany(x => x.Lines).ThenFetch(x => x.Stock)
                .Where(x => x.Id == id).ToList();

            var waybill = waybills.FirstOrDefault();

            if (waybill == null)
            {
                throw new Exception("Не удалось обнаружить накладную");
            }

            if (waybill.Status != WaybillStatus.Closed)
            {
                throw new Exception("Накладная должна быть проведена!");
            }

            return waybill;
        }

        /// <summary>
        /// Loads a displacement with its lines and destination stocks; it must already be in
        /// Received status.
        /// </summary>
        private static DisplacementDoc LoadDisplacement(NHibernate.ISession session, Guid id)
        {
            var doc = session.Query<DisplacementDoc>()
                .FetchMany(x => x.Lines)
                .ThenFetch(x => x.DstStock)
                .Where(x => x.Id == id)
                .ToList()
                .FirstOrDefault();

            if (doc == null)
            {
                throw new EndUserException("Отсутствует документ внутреннего перемещения");
            }

            // Reservations are made on the destination stock, so goods must have been received
            // there first.
            if (doc.Status != DisplacementDocStatus.Received)
            {
                throw new EndUserException("Документ внутреннего перемещения должен быть получен!");
            }

            return doc;
        }

        /// <summary>
        /// Async twin with the same Received requirement.
        /// </summary>
        private static async Task<DisplacementDoc> LoadDisplacement(ISessionAsync sessionAsync, Guid id)
        {
            var docs = await sessionAsync.Query<DisplacementDoc>()
                .FetchMany(x => x.Lines)
                .ThenFetch(x => x.DstStock)
                .Where(x => x.Id == id).ToList();

            var doc = docs.FirstOrDefault();

            if (doc == null)
            {
                throw new EndUserException("Отсутствует документ внутреннего перемещения");
            }

            if (doc.Status != DisplacementDocStatus.Received)
            {
                throw new EndUserException("Документ внутреннего перемещения должен быть получен!");
            }

            return doc;
        }

        /// <summary>
        /// Reserves waybill stock for a batch of rows that are about to be sent. Rows flagged
        /// NeedCreate become Reserved, and each marking line with quantity gets a WaitConfirmSgtin
        /// record for the number of codes still pending.
        /// </summary>
        private static void ToWaitConfirmSgtinWaybill(NHibernate.ISession session, Waybill waybill,
            List<SgtinAction> sgtinActions)
        {
            if (sgtinActions == null || !sgtinActions.Any())
            {
                return;
            }

            // Without NeedCreate rows there is nothing to reserve, and no stock record is written.
            var reserveSgtins = sgtinActions.Where(x => x.ReserveStatus == SgtinActionReserveStatus.NeedCreate).ToList();
            if (!reserveSgtins.Any())
            {
                return;
            }

            // The flag changes in memory before the SSCC check below, so these rows stay Reserved
            // even when that check returns early.
            reserveSgtins.Each(x => x.ReserveStatus = SgtinActionReserveStatus.Reserved);

            // Rows from this batch are excluded from the database query, so they are not counted
            // twice.
            var sgtinActionsIds = sgtinActions.Select(x => x.Id).ToArray();
            var existsSgtins = LoadSgtinActions(session, waybill).Where(x => x.Confirmed
                && !sgtinActionsIds.Contains(x.Id) && x.Status != SgtinActionStatus.New).ToList();

            // An SSCC that is already reserved on this waybill has reserved whole stock
            // quantities, so nothing more is reserved.
            if (existsSgtins.Any(x => x.IsSscc && x.ReserveStatus == SgtinActionReserveStatus.Reserved))
            {
                return;
            }

            // Batch rows with NoNeed count as existing codes in the SSCC calculation below.
            existsSgtins.AddRange(sgtinActions.Where(x => x.ReserveStatus == SgtinActionReserveStatus.NoNeed));

            // An SSCC in the batch covers every unit not yet accounted for, so the amount to
            // reserve is worked out from stock quantity instead of counting codes.
            var ssccExists = reserveSgtins.Any(x => x.IsSscc);
            var waybillLines = waybill.Lines.Where(x => x.IsMarking && x.Stock.Quantity > 0).ToList();

            foreach (var line in waybillLines)
            {
                int stockNeedCount = 0;
                // Without an SSCC: the number of this line's NeedCreate unit codes. Two such rows
                // reserve 2.
                if (!ssccExists)
                {
                    stockNeedCount = reserveSgtins.Count(x => x.DocLineId == line.Id && x.IsSgtin);
                }
                else
                {
                    // With an SSCC: stock quantity minus the unit codes the line already has. A
                    // quantity of 10 with 3 existing codes reserves 7. The cast truncates
                    // fractional quantities.
                    var existsCount = existsSgtins.Count(x => x.DocLineId == line.Id && x.IsSgtin);
                    stockNeedCount = (int)line.Stock.Quantity - existsCount;
                }

                // Zero or negative results (more codes than stock) write nothing.
                if (stockNeedCount > 0)
                {
                    session.Save(line.Stock.WaitConfirmSgtin(stockNeedCount));
                    session.Update(line.Stock);
                }
            }
        }

        /// <summary>
        /// Async twin; the stock is stored with Save instead of Update.
        /// </summary>
        private static async Task ToWaitConfirmSgtinWaybill(ISessionAsync sessionAsync, Waybill waybill,
            List<SgtinAction> sgtinActions)
        {
            if (sgtinActions == null || !sgtinActions.Any())
            {
                return;
            }

            var reserveSgtins = sgtinActions.Where(x => x.ReserveStatus == SgtinActionReserveStatus.NeedCreate).ToList();
            if (!reserveSgtins.Any())
            {
                return;
            }

            reserveSgtins.Each(x => x.ReserveStatus = SgtinActionReserveStatus.Reserved);

            var sgtinActionsIds = sgtinActions.Select(x => x.Id).ToArray();
            // The Status filter is applied as a second Where, which has the same effect as the
            // single combined filter in the sync twin.
            var existsSgtins = await LoadSgtinActions(sessionAsync, waybill).Where(x => x.Confirmed
                && !sgtinActionsIds.Contains(x.Id)).Where(x => x.Status != SgtinActionStatus.New).ToList();

            if (existsSgtins.Any(x => x.IsSscc && x.ReserveStatus == SgtinActionReserveStatus.Reserved))
            {
                return;
            }

            existsSgtins.AddRange(sgtinActions.Where(x => x.ReserveStatus == SgtinActionReserveStatus.NoNeed));

            var ssccExists = reserveSgtins.Any(x => x.IsSscc);
            var waybillLines = waybill.Lines.Where(x => x.IsMarking && x.Stock.Quantity > 0).ToList();

            foreach (var line in waybillLines)
            {
                int stockNeedCount = 0;
                if (!ssccExists)
                {
                    stockNeedCount = reserveSgtins.Count(x => x.DocLineId == line.Id && x.IsSgtin);
                }
                else
                {
                    var existsCount = existsSgtins.Count(x => x.DocLineId == line.Id && x.IsSgtin);
                    stockNeedCount = (int)line.Stock.Quantity - existsCount;
                }

                if (stockNeedCount > 0)
                {
                    await sessionAsync.Save(line.Stock.WaitConfirmSgtin(stockNeedCount));
                    await sessionAsync.Save(line.Stock);
                }
            }
        }

        /// <summary>
        /// Reserves the destination stock of a received displacement for NeedCreate rows, line by
        /// line, and calls HonestSign.Sgtin.MoveBind with the source stock id for the codes.
        /// CancelReserveSgtinDisplacement passes the stock ids in the other argument position.
        /// </summary>
        private static void ToWaitConfirmSgtinDisplacement(NHibernate.ISession session, DisplacementDoc doc,
            List<SgtinAction> sgtinActions)
        {
            if (sgtinActions == null || !sgtinActions.Any())
            {
                return;
            }

            // Displacements work with unit codes only. A single SSCC rejects the whole batch
            // before anything is written.
            if (sgtinActions.Any(x => x.IsSscc))
            {
                throw new EndUserException("Код SSCC не допускается для документа внутреннего перемещения!");
            }

            // Lines whose destination quantity is not positive get neither a reservation nor a
            // MoveBind call.
            var docLines = doc.Lines.Where(x => x.IsMarking && x.DstStock.Quantity > 0).ToList();

            foreach (var line in docLines)
            {
                // Reservations are counted per line: 4 NeedCreate rows on a line produce
                // WaitConfirmSgtin(4) on its destination stock.
                var reserveSgtins = sgtinActions.Where(x => x.DocLineId == line.Id && 
                    x.ReserveStatus == SgtinActionReserveStatus.NeedCreate).ToList();

                if (reserveSgtins.Any())
                {
                    session.Save(line.DstStock.WaitConfirmSgtin(reserveSgtins.Count()));
                    session.Update(line.DstStock);
                    reserveSgtins.Each(x => x.ReserveStatus = SgtinActionReserveStatus.Reserved);
                }

                // The code list is built from the whole batch, not just this line, and is passed
                // with this line's source stock id.
                var sgtins = sgtinActions.Select(x => x.Sgtin).ToArray();
                HonestSign.Sgtin.MoveBind(session, sgtins, line.SrcStock.Id, null);
            }
        }

        /// <summary>
        /// Async twin of the displacement reservation, with the same per-line order.
        /// </summary>
        private static async Task ToWaitConfirmSgtinDisplacement(ISessionAsync sessionAsync, DisplacementDoc doc,
            List<SgtinAction> sgtinActions)
        {
            if (sgtinActions == null || !sgtinActions.Any())
            {
                return;
            }

            if (sgtinActions.Any(x => x.IsSscc))
            {
                throw new EndUserException("Код SSCC не допускается для документа внутреннего перемещения!");
            }

            var docLines = doc.Lines.Where(x => x.IsMarking && x.DstStock.Quantity > 0).ToList();

            foreach (var line in docLines)
            {
                var reserveSgtins = sgtinActions.Where(x => x.DocLineId == line.Id
                    && x.ReserveStatus == SgtinActionReserveStatus.NeedCreate).ToList();

                if (reserveSgtins.Any())
                {
                    await sessionAsync.Save(line.DstStock.WaitConfirmSgtin(reserveSgtins.Count()));
                    await sessionAsync.Save(line.DstStock);
                    reserveSgtins.Each(x => x.ReserveStatus = SgtinActionReserveStatus.Reserved);
                }

                var sgtins = sgtinActions.Select(x => x.Sgtin).ToArray();
                await HonestSign.Sgtin.MoveBind(sessionAsync, sgtins, line.SrcStock.Id, null);
            }
        }

        /// <summary>
        /// Returns the Sgtin record for this row's code, bound to stock. An unbound existing record
        /// is bound to stock; a record bound to a different stock raises EndUserException naming
        /// that stock. Only a newly created record is linked back to this row and sets
        /// CreatedSgtin; an existing record is returned without that link.
        /// </summary>
        public virtual Sgtin CreateSgtin(NHibernate.ISession db, Stock stock)
        {
            var result = db.Query<Sgtin>().FirstOrDefault(x => x.Code == Sgtin);
            if (result != null)
            {
                // The other stock is read through a short-lived stateless session, which is
                // disposed at the end of this block, only to name it in the message.
                if (result?.StockId != null && result?.StockId != stock.Id)
                {
                    using var session = db.Stateless();
                    var otherStock = session.Get<Stock>(result.StockId);
                    throw new EndUserException($"КИЗ {Sgtin} уже использован для партии товара {otherStock}");
                }

                // By this point StockId is either null or equal to stock.Id, so only a free record
                // needs binding.
                if (result?.StockId == null)
                {
                    result.Bind(stock, true);
                }
                return result;
            }

            // The new record is returned but not saved here; the caller persists it.
            result = new Sgtin(Sgtin, stock);
            result.SgtinAction = this;
            CreatedSgtin = true;
            return result;
        }

        /// <summary>
        /// Async variant. It differs from the sync one in that the link to this row and
        /// CreatedSgtin are set for existing records as well as new ones.
        /// </summary>
        public virtual async Task<Sgtin> CreateSgtin(ISessionAsync sessionAsync, Stock stock)
        {
            var result = await sessionAsync.Query<Sgtin>().FirstOrDefault(x => x.Code == Sgtin);

            if (result != null)
            {
                if (result?.StockId != null && result?.StockId != stock.Id)
                {
                    Stock otherStock = await sessionAsync.Query<Stock>().FirstOrDefault(x => x.Id == result.StockId);
                    throw new EndUserException($"КИЗ {Sgtin} уже использован для партии товара {otherStock}");
                }

                if (result?.StockId == null)
                {
                    result.Bind(stock, true);
                }
            }
            else
            {
                result = new Sgtin(Sgtin, stock);
            }

            // This back-reference is what ConfirmSsccUnpack later uses to find the Sgtin records
            // of unpacked rows.
            result.SgtinAction = this;
            CreatedSgtin = true;
            return result;
        }

        /// <summary>
        /// Prepares rows for sending. Waybill and displacement documents get stock reservations
        /// first; after that every row is set Ready and saved. Every row must still be New, because
        /// SetReady raises EndUserException for any other status.
        /// </summary>
        public static void ToWaitConfirmSgtin(NHibernate.ISession session, List<SgtinAction> sgtinActions)
        {
            // Grouping by (TypeDoc, DocId) loads each document once per batch, whatever the number
            // of rows it has.
            var groups = sgtinActions.GroupBy(x => new { x.TypeDoc, x.DocId }).ToList();
            foreach (var doc in groups)
            {
                if (doc.Key.TypeDoc == InventoryDocType.Waybill)
                {
                    var waybill = LoadWaybill(session, doc.Key.DocId);
                    ToWaitConfirmSgtinWaybill(session, waybill, doc.ToList());
                }
                else if (doc.Key.TypeDoc == InventoryDocType.Displacement)
                {
                    var displacementDoc = LoadDisplacement(session, doc.Key.DocId);
                    ToWaitConfirmSgtinDisplacement(session, displacementDoc, doc.ToList());
                }
            }

            // Rows of every other document type skip reservation but still go through SetReady.
            sgtinActions.Each(x => x.SetReady(session));
        }

        /// <summary>
        /// Async twin; rows are set Ready one after another, after all reservations have been made.
        /// </summary>
        public static async Task ToWaitConfirmSgtin(ISessionAsync sessionAsync, List<SgtinAction> sgtinActions)
        {
            var groups = sgtinActions.GroupBy(x => new { x.TypeDoc, x.DocId }).ToList();
            foreach (var doc in groups)
            {
                if (doc.Key.TypeDoc == InventoryDocType.Waybill)
                {
                    var waybill = await LoadWaybill(sessionAsync, doc.Key.DocId);
                    await ToWaitConfirmSgtinWaybill(sessionAsync, waybill, doc.ToList());
                }
                else if (doc.Key.TypeDoc == InventoryDocType.Displacement)
                {
                    var displacementDoc = await LoadDisplacement(sessionAsync, doc.Key.DocId);
                    await ToWaitConfirmSgtinDisplacement(sessionAsync, displacementDoc, doc.ToList());
                }
            }

            foreach (var item in sgtinActions)
            {
                await item.SetReady(sessionAsync);
            }
        }

        /// <summary>
        /// Finds the unit-code rows packed in an SSCC: same document, same TypeDoc and same Sscc
        /// value, excluding the SSCC row itself. Because TypeDoc must match, an SSCC already
        /// switched to BeforeUnpacking only finds children of that same type.
        /// </summary>
        public static IQueryableAsync<SgtinAction> GetSgtinsBySscc(ISessionAsync sessionAsync, SgtinAction sscc)
        {
            return sessionAsync.Query<SgtinAction>().Where(x => x.Id != sscc.Id &&
                                                                x.Sgtin != null &&
                                                                x.DocId == sscc.DocId &&
                                                                x.TypeDoc == sscc.TypeDoc &&
                                                                x.Sscc == sscc.Sscc);
        }

        /// <summary>
        /// Finishes confirmed waybill rows. SSCC rows still of type Waybill are turned into
        /// BeforeUnpacking rows, BeforeUnpacking SSCC rows are unpacked into their unit codes, and
        /// every unit-code row gets a bound Sgtin record. On a posted waybill each line's stock
        /// then recomputes its marking state.
        /// </summary>
        private static async Task ConfirmAndCreateSgtinByWaybill(ISessionAsync sessionAsync, Waybill waybill, List<SgtinAction> sgtinActions)
        {
            if (sgtinActions == null || !sgtinActions.Any())
            {
                return;
            }

            // Both lists are taken before ConfirmSsccWaybill changes any type, so an SSCC
            // converted in this call is not unpacked in the same pass.
            var ssccUpackedItems = sgtinActions.Where(x => x.IsSscc && x.TypeDoc == InventoryDocType.BeforeUnpacking).ToList();
            var ssccItems = sgtinActions.Where(x => x.IsSscc && x.TypeDoc == InventoryDocType.Waybill).ToList();

            if (ssccItems.Any())
            {
                await ConfirmSsccWaybill(sessionAsync, ssccItems);
            }

            // The unpacked unit codes are appended so the loop below creates Sgtin records for
            // them too. The list is the caller's per-group copy.
            if (ssccUpackedItems.Any())
            {
                var processedSsccItems = await ConfirmSsccUnpack(sessionAsync, waybill, ssccUpackedItems);
                if (processedSsccItems != null && processedSsccItems.Any())
                {
                    sgtinActions.AddRange(processedSsccItems);
                }
            }

            var waybillLines = waybill.Lines.Where(x => x.IsMarking).ToList();

            foreach (var line in waybillLines)
            {
                // CreatedSgtin is the flag that keeps a repeated run from creating a second Sgtin
                // record for the same row.
                var sgtins = sgtinActions.Where(x => x.IsSgtin && !x.CreatedSgtin && x.DocLineId == line.Id);
                foreach (var sgtinAction in sgtins)
                {
                    var sgtin = await sgtinAction.CreateSgtin(sessionAsync, line.Stock);
                    sgtin.WaybillLineId = line.Id;
                    sgtin.SgtinAction = sgtinAction;
                    sgtinAction.CreatedSgtin = true;
                    // Sold codes keep their current binding; others are (re)bound to this line's
                    // stock.
                    if (sgtin.State != SgtinState.Sold && line.Stock != null)
                    {
                        sgtin.Bind(line.Stock, true);
                    }

                    await sgtin.Save(sessionAsync);
                    await sgtinAction.Update(sessionAsync);
                }

                // Only posted waybills refresh stock marking. All Sgtin records of the stock are
                // passed in, and only IsStrictMarking and Status changes are logged.
                if (waybill.Status == WaybillStatus.Closed)
                {
                    var sgtins2 = await sessionAsync.Query<Sgtin>().Where(x => x.StockId == line.Stock.Id).ToList();
                    line.Stock.CheckMarking(sgtins2);
                    await line.Stock.LogPropertyChanges(sessionAsync, new[] { nameof(Stock.IsStrictMarking), nameof(Stock.Status) });
                    await sessionAsync.Save(line.Stock);
                }
            }
        }

        /// <summary>
        /// Turns waybill SSCC rows into BeforeUnpacking rows in Ready status, with both request ids
        /// cleared. Any row that is not an SSCC of type Waybill raises EndUserException.
        /// </summary>
        private static async Task ConfirmSsccWaybill(ISessionAsync sessionAsync, List<SgtinAction> ssccItems)
        {
            if (ssccItems == null || !ssccItems.Any())
            {
                return;
            }

            foreach (var item in ssccItems)
            {
                if (!item.IsSscc || item.TypeDoc != InventoryDocType.Waybill)
                {
                    throw new EndUserException("SSCC допускается распаковывать только в накладной!");
                }

                // After this change the row no longer counts as sent (RequestId is null), so the
                // guarded Save below stores it.
                item.TypeDoc = InventoryDocType.BeforeUnpacking;
                item.Status = SgtinActionStatus.Ready;
                item.RequestId = null;
                item.Request702Id = null;
                await item.Save(sessionAsync);
            }
        }

        /// <summary>
        /// Unpacks accepted SSCC rows: their New unit-code children with a line are confirmed and
        /// their Sgtin records made available; every child is marked SsccUnpacked and the SSCC
        /// becomes Processed. Returns all children, or null for an empty input.
        /// </summary>
        private static async Task<List<SgtinAction>> ConfirmSsccUnpack(ISessionAsync sessionAsync, Waybill waybill,
            List<SgtinAction> ssccItems)
        {
            if (ssccItems == null || !ssccItems.Any())
            {
                return null;
            }

            var resultSsccSgtinActions = new List<SgtinAction>();

            foreach (var ssccItem in ssccItems)
            {
                if (!ssccItem.IsSscc || ssccItem.TypeDoc != InventoryDocType.BeforeUnpacking)
                {
                    throw new EndUserException("Допускается обработка только распакованного SSCC " +
                        "(по 912 документу)!");
                }

                // An SSCC must have been sent (RequestId set) before it can be unpacked.
                if (ssccItem.RequestId == null)
                {
                    throw new EndUserException("Документ дожен быть отправлен в ЧЗ!");
                }

                // Only children still in New are taken, so children already marked SsccUnpacked
                // are not processed again.
                var ssccSgtinActions = await SgtinAction.GetSgtinsBySscc(sessionAsync, ssccItem).Where(x => x.Status == SgtinActionStatus.New)
                    .ToList();

                // The request document's SsccSgtinsCount, when present, must equal the number of
                // children with a line. For example, 24 expected but 22 matched raises
                // EndUserException and leaves everything unchanged for a later retry.
                var markingDoc = await sessionAsync.Query<MarkingDocument>().FirstOrDefault(x => x.Id == ssccItem.RequestId);
                if (markingDoc != null)
                {
                    if (markingDoc.SsccSgtinsCount.HasValue &&
                        markingDoc.SsccSgtinsCount.Value != ssccSgtinActions.Count(x => x.DocLineId != Guid.Empty))
                    {
                        throw new EndUserException(
                            $"Не удалось определить все распакованные Кизы (для SSCC с кодом '{ssccItem.Sscc}'), " +
                            $"сопоставленные с накладной '{waybill.NumberDoc} {waybill.DocumentDate}'. " +
                            $"Попробуйте повторить обработку 912 документа позже.");
                    }
                }

                foreach (var item in ssccSgtinActions)
                {
                    // Children without a line (empty DocLineId) are only marked SsccUnpacked; they
                    // are neither confirmed nor given available Sgtin records.
                    if (item.DocLineId != Guid.Empty)
                    {
                        item.Confirm();
                        // Confirm() switches the row's own confirmation flag; Confirm(Guid) then
                        // records acceptance, using Guid.Empty when the SSCC row has no ConfirmId.
                        item.Confirm(ssccItem.ConfirmId.GetValueOrDefault());
                        var sgtins = await sessionAsync.Query<Sgtin>().Fetch(x => x.SgtinAction).Where(i => i.SgtinAction == item).ToList();
                        foreach (var x in sgtins)
                        {
                            x.IsNotAvailable = false;
                            await x.Save(sessionAsync);
                        }
                    }

                    // This overrides the Processed status just set, so unpacked children end up as
                    // SsccUnpacked.
                    item.Status = SgtinActionStatus.SsccUnpacked;
                    // skipValidateSend is required: confirmed children with a RequestId already
                    // count as sent, and the guarded Save would skip them.
                    await item.Save(sessionAsync, true);
                }

                resultSsccSgtinActions.AddRange(ssccSgtinActions);
                // The SSCC row has a RequestId, so it counts as sent once Processed; that is why
                // it is also saved with skipValidateSend.
                ssccItem.Status = SgtinActionStatus.Processed;
                await ssccItem.Save(sessionAsync, true);
            }

            return resultSsccSgtinActions;
        }

        /// <summary>
        /// Ends a displacement reservation for each line: MoveBind with the destination stock id
        /// (confirmed) or the source stock id (not confirmed), then release of the reserved counts
        /// on the destination stock. Rows whose line is not in the document are ignored.
        /// </summary>
        private static async Task CancelReserveSgtinDisplacement(ISessionAsync sessionAsync, DisplacementDoc displacement,
            List<SgtinAction> sgtinActions, bool confirmed)
        {
            var groups = sgtinActions.GroupBy(x => x.DocLineId).ToList();
            foreach (var line in groups)
            {
                var displacementLine = displacement.Lines.FirstOrDefault(x => x.Id == line.Key);
                if (displacementLine != null)
                {
                    var sgtins = line.Select(x => x.Sgtin).ToArray();
                    await HonestSign.Sgtin.MoveBind(sessionAsync, sgtins, null, confirmed ? displacementLine.DstStock.Id : displacementLine.SrcStock.Id);
                    // On cancellation the rows also go back to New. UnsetReady raises
                    // EndUserException for a row that is already New.
                    if (!confirmed)
                    {
                        line.Each(x => x.UnsetReady());
                        await sessionAsync.SaveEach(line);
                    }

                    // The released amount equals the number of Reserved rows in this line's group:
                    // 5 Reserved rows give CancelWaitSgtin(5). The rows' ReserveStatus itself is
                    // left unchanged.
                    var reserveSgtins = line.Where(x => x.ReserveStatus == SgtinActionReserveStatus.Reserved).ToList();
                    if (reserveSgtins.Any())
                    {
                        await sessionAsync.Save(displacementLine.DstStock.CancelWaitSgtin(reserveSgtins.Count()));
                        await sessionAsync.Save(displacementLine.DstStock);
                    }
                }
            }
        }

        /// <summary>
        /// Entry point after acceptance. Rows are grouped per document: waybill and BeforeUnpacking
        /// groups go to ConfirmAndCreateSgtinByWaybill, displacement groups release their
        /// reservation as confirmed, and other types are ignored.
        /// </summary>
        public static async Task ConfirmSgtins(ISessionAsync sessionAsync, List<SgtinAction> sgtinActions)
        {
            if (sgtinActions == null || !sgtinActions.Any())
            {
                return;
            }

            var groups = sgtinActions.GroupBy(x => new { x.TypeDoc, x.DocId }).ToList();
            foreach (var doc in groups)
            {
                // BeforeUnpacking rows keep the waybill's id in DocId, so they load the same
                // posted waybill.
                if (doc.Key.TypeDoc == InventoryDocType.Waybill || doc.Key.TypeDoc == InventoryDocType.BeforeUnpacking)
                {
                    var waybill = await LoadWaybill(sessionAsync, doc.Key.DocId);
                    await ConfirmAndCreateSgtinByWaybill(sessionAsync, waybill, doc.ToList());
                }

                if (doc.Key.TypeDoc == InventoryDocType.Displacement)
                {
                    var displacementDoc = await LoadDisplacement(sessionAsync, doc.Key.DocId);
                    await CancelReserveSgtinDisplacement(sessionAsync, displacementDoc, doc.ToList(), true);
                }
            }
        }

        /// <summary>
        /// Hides every row of a saved marking line. Unsaved lines or owners have no stored rows, so
        /// they return early.
        /// </summary>
        public static void DeleteDocumentLine(NHibernate.ISession session, BaseLine line)
        {
            if (line == null || line.Owner == null)
            {
                return;
            }

            if (line.Owner.Id == Guid.Empty || line.Id == Guid.Empty || !line.IsMarking)
            {
                return;
            }

            var sgtinActions = LoadSgtinActions(session, line).ToList();
            // Each row goes through Hide(session), so rows already sent are hidden only in memory.
            sgtinActions.Each(x => x.Hide(session));
        }

        public static async Task DeleteDocumentLine(ISessionAsync sessionAsync, BaseLine line)
        {
            if (line == null || line.Owner == null)
            {
                return;
            }

            if (line.Owner.Id == Guid.Empty || line.Id == Guid.Empty || !line.IsMarking)
            {
                return;
            }

            var sgtinActions = await LoadSgtinActions(sessionAsync, line).ToList();
            await sessionAsync.HideAll(sgtinActions);
        }

        /// <summary>
        /// WaybillLine variant; it reaches the document through line.Waybill instead of Owner.
        /// </summary>
        public static async Task DeleteDocumentLine(ISessionAsync sessionAsync, WaybillLine line)
        {
            if (line == null || line.Waybill == null)
            {
                return;
            }

            if (line.Waybill.Id == Guid.Empty || line.Id == Guid.Empty || !line.IsMarking)
            {
                return;
            }

            var sgtinActions = await LoadSgtinActions(sessionAsync, line).ToList();
            await sessionAsync.HideAll(sgtinActions);
        }

        /// <summary>
        /// Duplicates the rows of one saved marking line onto another saved marking line of
        /// possibly another document. It does nothing unless both lines and both owners are saved
        /// and both lines are marking lines.
        /// </summary>
        public static void CopyLineToLine(NHibernate.ISession session, BaseLine srcLine, BaseLine dstLine)
        {
            if (srcLine == null || srcLine.Owner == null || dstLine == null || dstLine.Owner == null)
            {
                return;
            }

            if (srcLine.Owner.Id == Guid.Empty || srcLine.Id == Guid.Empty || !srcLine.IsMarking)
            {
                return;
            }

            if (dstLine.Owner.Id == Guid.Empty || dstLine.Id == Guid.Empty || !dstLine.IsMarking)
            {
                return;
            }

            var sgtinActions = LoadSgtinActions(session, srcLine).ToList();
            sgtinActions.Each(x =>
            {
                var newSgtinAction = new SgtinAction();
                // The destination document and line ids are set explicitly after Stock.Copy, and
                // the names passed to Stock.Copy include Id, Status, ReserveStatus and RequestId.
                Stock.Copy(x, newSgtinAction, "Id", "DocId", "DocLineId", "Status", "ReserveStatus", "RequestId");
                newSgtinAction.DocId = dstLine.Owner.Id;
                newSgtinAction.DocLineId = dstLine.Id;
                // The copy starts with an empty Id, so the guarded Save persists it only if it
                // ends up Confirmed.
                newSgtinAction.Save(session);
            });
        }

        public static async Task CopyLineToLine(ISessionAsync sessionAsync, BaseLine srcLine, BaseLine dstLine)
        {
            if (srcLine == null || srcLine.Owner == null || dstLine == null || dstLine.Owner == null)
            {
                return;
            }

            if (srcLine.Owner.Id == Guid.Empty || srcLine.Id == Guid.Empty || !srcLine.IsMarking)
            {
                return;
            }

            if (dstLine.Owner.Id == Guid.Empty || dstLine.Id == Guid.Empty || !dstLine.IsMarking)
            {
                return;
            }

            var sgtinActions = await LoadSgtinActions(sessionAsync, srcLine).ToList();
            foreach (var item in sgtinActions)
            {
                var newSgtinAction = new SgtinAction();
                Stock.Copy(item, newSgtinAction, "Id", "DocId", "DocLineId", "Status", "ReserveStatus", "RequestId");
                newSgtinAction.DocId = dstLine.Owner.Id;
                newSgtinAction.DocLineId = dstLine.Id;
                await newSgtinAction.Save(sessionAsync);
            }
        }

        /// <summary>
        /// Records codes found during inventory on one line: a new confirmed row is built and saved
        /// for each code. The doc argument is not read; the document is taken from line.Doc.
        /// </summary>
        public static void CreateWriteoffSgtinActionsForInventoryDocLine(NHibernate.ISession session, Inventory2Doc doc,
            Inventory2Line line, List<string> sgtins)
        {
            if (!line.IsMarking || !sgtins.Any())
            {
                return;
            }

            foreach (var item in sgtins)
            {
                // Uses the Inventory2Doc constructor, so the rows get TypeDoc Inventory. An
                // invalid code raises EndUserException and stops the loop, while rows saved
                // earlier stay in the session.
                var sgtinAction = new SgtinAction(item, line.Doc, line);
                if (!sgtinAction.Confirmed)
                {
                    sgtinAction.Confirm();
                    sgtinAction.Save(session);
                }
            }
        }

        /// <summary>
        /// Confirms a list of codes on one line. An existing row for a code is reused, otherwise
        /// CreateSgtinAction builds one for the line type, and only unconfirmed rows are confirmed
        /// and saved.
        /// </summary>
        public static void CreateConfirmSgtinActionsForDocLine(NHibernate.ISession session, BaseDoc doc, BaseLine line,
            List<string> sgtins)
        {
            if (!line.IsMarking || !sgtins.Any())
            {
                return;
            }

            // The line's rows are loaded once before the loop, so rows created inside the loop are
            // not looked up again.
            var existsSgtinActions = LoadSgtinActions(session, doc).Where(x => x.DocLineId == line.Id).ToList();
            foreach (var item in sgtins)
            {
                // CreateSgtinAction raises NotImplementedException for line types it has no branch
                // for, such as WaybillLine.
                var sgtinAction = existsSgtinActions.FirstOrDefault(e => e.Sgtin == item) ??
                                  SgtinAction.CreateSgtinAction(item, line);
                if (!sgtinAction.Confirmed)
                {
                    sgtinAction.Confirm();
                    sgtinAction.Save(session);
                }
            }
        }

        /// <summary>
        /// Async twin of the inventory helper; it builds a fresh row per code and confirms and
        /// saves it the same way.
        /// </summary>
        public static async Task CreateWriteoffSgtinActionsForInventoryDocLine(ISessionAsync sessionAsync, Inventory2Doc doc,
            Inventory2Line line, List<string> sgtins)
        {
            if (!line.IsMarking || !sgtins.Any())
            {
                return;
            }

            foreach (var item in sgtins)
            {
                var sgtinAction = new SgtinAction(item, line.Doc, line);
                if (!sgtinAction.Confirmed)
                {
                    sgtinAction.Confirm();
                    await sgtinAction.Save(sessionAsync);
                }
            }
        }

        /// <summary>
        /// Async twin; existing rows for the line are loaded once and reused by code.
        /// </summary>
        public static async Task CreateConfirmSgtinActionsForDocLine(ISessionAsync sessionAsync, BaseDoc doc, BaseLine line,
            List<string> sgtins)
        {
            if (!line.IsMarking || !sgtins.Any())
            {
                return;
            }

            var existsSgtinActions = await LoadSgtinActions(sessionAsync, doc).Where(x => x.DocLineId == line.Id).ToList();
            foreach (var item in sgtins)
            {
                var sgtinAction = existsSgtinActions.FirstOrDefault(e => e.Sgtin == item) ??
                                  SgtinAction.CreateSgtinAction(item, line);
                if (!sgtinAction.Confirmed)
                {
                    sgtinAction.Confirm();
                    await sgtinAction.Save(sessionAsync);
                }
            }
        }
    }
}
