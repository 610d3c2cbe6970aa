using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.HonestSign.Xml;
using DrateMex.Net.Client.Models.Inventory;
using Common.NHibernate;
using DocumentStatus = DrateMex.Net.Client.Models.HonestSign.Json.DocumentStatus;

namespace DrateMex.Net.Client.Models.HonestSign
{
	using DocumentType = DrateMex.Net.Client.Models.HonestSign.Xml.DocumentType;

	public class MarkingDocument : BaseSync2
	{
		//1790 документа
		public virtual IList<MarkingDocumentSgtin> Sgtins { get; set; } = new List<MarkingDocumentSgtin>();

		//Тип документа 911 / 790 / остальной - определяет тип накладной
		public virtual InventoryDocType InventoryDocType { get; set; } = InventoryDocType.Waybill;

		/// <summary>
		/// Only these types count as incoming; every other type is treated as outgoing, for example
		/// when choosing the receive or sending date.
		/// </summary>
		public static DocumentType[] IncomeDocumentTypes = {
			DocumentType._601_MoveOrderNotification,
			DocumentType._605_NotifyRefusalSender,
			DocumentType._607_NotifyAccept
		};

		/// <summary>
		/// For these types the linked document goes in Waybill, and setting DocumentId to a new
		/// non-null value throws.
		/// </summary>
		public static DocumentType[] SupportWaybillDocument = {
			DocumentType._416_RecipientReceived,
			DocumentType._601_MoveOrderNotification,
			DocumentType._605_NotifyRefusalSender,
			DocumentType._607_NotifyAccept,
			DocumentType._701_Accept,
			DocumentType._702_Posting,
			DocumentType._912_SsccUnpack,
		};

		public MarkingDocument()
		{
		}

		public MarkingDocument(Guid id)
		{
			Id = id;
			IsNew = true;
		}

		[Ignore]
		public virtual Address Address { get; set; }

		//guid присланный в сообщениях
		public virtual Guid Id { get; set; }

		//151
		public virtual DateTime ReceiveDate { get; set; }

		//160
		public virtual DateTime? SendingDate { get; set; }

		//160 или 151
		public virtual DateTime Date { get; set; }

		//151 или 160
		[SnakeCase]
		public virtual DateTime ProcessDate { get; set; }

		//12
		public virtual string Number { get; set; }

		//207 отправитель или 324 если 151
		public virtual string SenderId { get; set; }

		//212 отправитель или 418 если 151
		public virtual string Sender { get; set; }

		//246 получатель или 372
		public virtual string Receiver { get; set; }

		//247 получатель или 521 если 151
		public virtual string ReceiverId { get; set; }

		//0 для обработки 151 сообщения
		public virtual DocumentType DocumentType { get; set; }

		public virtual DocumentStatus DocumentStatus { get; set; }

		//типы документов
		//обработанные: 
		//110 - проведено
		//200 - есть данные
		//0 - не обработано
		//1 - нет данных
		//2 - не соответствует
		public virtual DocumentProcesses Processed { get; set; }

		//Связанная накладная
		public virtual Waybill Waybill { get; set; }

		//Номер накладной в строковом представлении 
		//Накладная №1 от 01.09.2020
		[Ignore]
		public virtual string WaybillNumber
		{
			get
			{
				if (Waybill == null)
					return "";
				return $"Накладная №{Waybill.NumberDoc} от {Waybill.Date}";
			}
		}

		//Комментарии
		public virtual string Comment { get; set; }

		//Входящий ли эта документ
		public virtual bool IsIncomeDocument => IncomeDocumentTypes.Contains(DocumentType);

		//Дата приемки для входящих документов и отправки для исходящих
		public virtual DateTime? ReceiveOrSendingDate
		{
			get {
				if (!IsIncomeDocument)
					return SendingDate;
				return ReceiveDate;
			}
		}

		//Для кого составлен этот документ
		[Ignore]
		public virtual string DocumentDescription { get; set; }

		private Guid? _documentId;

		public virtual Guid? DocumentId
		{
			get => _documentId;
			// Clearing to null or assigning the same value is always allowed, even for
			// waybill-backed types.
			set
			{
				if (_documentId != value
					&& value.HasValue
					&& SupportWaybillDocument.Contains(DocumentType))
				{
					throw new EndUserException($"Для типа документа '{DocumentType}' заполняется поле Waybill");
				}

				_documentId = value;
			}
		}

		//поле  SSCC_SGTINS_COUNT 
		public virtual int? SsccSgtinsCount { get; set; }

		/// <summary>
		/// Resets processing state, deletes the box and item rows from the session and saves this
		/// document; the local list is emptied only after the delete and save finish.
		/// </summary>
		public virtual async Task Unhide(ISessionAsync sessionAsync)
		{
			base.Unhide();
			Processed = DocumentProcesses.NotProcceed;
			Waybill = null;
			Comment = null;
			await sessionAsync.DeleteEach(Sgtins);
			await sessionAsync.Save(this);
			Sgtins.Clear();
		}

		/// <summary>
		/// Marks the document as new before saving so the sync base treats it as changed; this
		/// overload saves only the document, not its rows.
		/// </summary>
		public virtual void Save(NHibernate.ISession session)
		{
			IsNew = true;
			session.SaveOrUpdate(this);
		}

		/// <summary>
		/// Saves the document before its rows so each row can reference it.
		/// </summary>
		public virtual async Task Save(ISessionAsync sessionAsync)
		{
			IsNew = true;
			await sessionAsync.Save(this);
			await sessionAsync.SaveEach(Sgtins);
		}

		// 912
		public virtual void SetDocument(BaseDoc doc)
		{
			if (doc is Waybill waybill)
				Waybill = waybill;
			else
				DocumentId = doc.Id;
			InventoryDocType = doc.GetDocType();
		}

		//на вход приходит квитанция на обработку документа
		// сюда можно попасть под user action
		public virtual void UpdateByProcessingTicket(_200_Result doc200)
		{
			// Any other result leaves Processed unchanged, but the date and comment are still
			// overwritten.
			switch (doc200.OperationResult) {
				case OperationResult.Accepted:
					Processed = DocumentProcesses.Accepted;
					break;
				case OperationResult.Rejected:
					Processed = DocumentProcesses.Rejected;
					break;
				case OperationResult.Partial:
					Processed = DocumentProcesses.PartialAccepted;
					break;
			}
			ProcessDate = doc200.AcceptTime;
			Comment = doc200.Comment;
		}

		public static IQueryableAsync<MarkingDocument> GetIncomeDocuments(ISessionAsync sessionAsync)
		{
			return sessionAsync.Query<MarkingDocument>()
				.Where(x => IncomeDocumentTypes.Contains(x.DocumentType));
		}

		public override string ToString()
		{
			return $"{DocumentType.GetDescription()} {Number} от {Date}";
		}
	}
}
