using System;
using System.IO;
using System.Xml.Serialization;
using DrateMex.Net.Client.Models.HonestSign.Json;
using DrateMex.Net.Client.ViewModels.HonestSign;
using DrateMex.Net.Client.ViewModels.Inventory;
using Common.NHibernate;

namespace DrateMex.Net.Client.Models.HonestSign.Xml
{
#region Form920

	[Serializable, Ignore]
	public abstract class BaseDocument
	{
		// Чтобы клонировать документ для попыток отправки
		[XmlIgnore]
		public virtual Guid Id { get; set; }

		[XmlAttribute("action_id")]
		public virtual DocumentType DocumentType { get; set; }

		/// <summary>
		/// Base view; result documents override this with their own view.
		/// </summary>
		public virtual BaseDocumentView CreateViewModel(IHsClient connect)
		{
			return new BaseDocumentView(connect);
		}
	}

	[Ignore]
	public class SsccOrSgtin
	{
		[XmlText]
		public virtual string Value { get; set; }
	}

	[Ignore]
	public class SgtinValue : SsccOrSgtin
	{
	}

	[Ignore]
	public class SsccValue : SsccOrSgtin
	{
	}

	/// <summary>
	/// Вложенный в 616, там точно так же, но Items поле называется sgtin_details и они называются
	/// detail element
	/// </summary>
	[Ignore]
	public class OrderDetails
	{
		/// <summary>
		/// Element name selects the subclass on deserialization, so sgtin and sscc entries can be
		/// mixed in one array.
		/// </summary>
		[XmlElement(type: typeof(SgtinValue), ElementName = "sgtin")]
		[XmlElement(type: typeof(SsccValue), ElementName = "sscc")]
		public virtual SsccOrSgtin[] Items { get; set; }
	}

#endregion

#region serialization

	/// <summary>
	/// НЕ ДОКУМЕНТ из XSD, но так называется все равно
	/// Зачем нужен в одиночных документах? которые присылаются не в составе документооборота
	/// и что при это в них указано.
	/// </summary>
	[Serializable, Ignore, XmlRoot("documents")]
	public class Document
	{
		/// <summary>
		/// На сервере документы проверяются партиями, когда в одной партии
		/// от одной роли один действующий документ,
		/// то документ становится владельцем набора документов.
		///
		/// Сессия в которую войдём в том числе для модификации отличных документов от документооборота
		/// Есть какие-то тонкости с формированием сессии и вход в сессию см соседний проект ещё раз.
		/// </summary>
		[XmlAttribute("session_ui")]
		public Guid SessionId { get; set; }

		[XmlAttribute("version")]
		public virtual string Version { get; set; } = "1.38";

		/// <summary>
		/// Должен быть создан клиентом в момент изменения состояния и оставаться неизменым
		/// при отправке в документообороте и для фиксации нашего состояния
		/// </summary>
		[XmlAttribute("original_id")]
		public Guid OriginalId { get; set; }

		/// <summary>
		/// Сформировать для взятия, вообщем простое указание отправить
		/// </summary>
		[XmlAttribute("client_identifier")]
		public Guid ClientId { get; set; }

		/// <summary>
		/// Exactly one body element per document. The element name decides the concrete type, so
		/// any new body type must be listed here to serialize.
		/// </summary>
		[XmlElement(type: typeof(_200_Result), ElementName = "result")]
		[XmlElement(type: typeof(_391_ReturnToCirculation), ElementName = "return_to_circulation")]
		[XmlElement(type: typeof(_415_MoveOrder), ElementName = "move_order")]
		[XmlElement(type: typeof(_417_MoveDefective), ElementName = "move_return")]
		[XmlElement(type: typeof(_416_RecipientReceived), ElementName = "receive_order")]
		[XmlElement(type: typeof(_431_MovePlace), ElementName = "move_place")]
		[XmlElement(type: typeof(_441_MoveUnregisteredOrder), ElementName = "move_unregistered_order")]
		[XmlElement(type: typeof(_552_Withdrawal), ElementName = "withdrawal")]
		[XmlElement(type: typeof(_601_MoveOrderNotification), ElementName = "move_order_notification")]
		[XmlElement(type: typeof(_605_RefusalSenderNotification), ElementName = "refusal_sender_notification")]
		[XmlElement(type: typeof(_607_AcceptNotification), ElementName = "accept_notification")]
		[XmlElement(type: typeof(_701_Accept), ElementName = "accept")]
		[XmlElement(type: typeof(_702_Posting), ElementName = "posting")]
		[XmlElement(type: typeof(_912_SsccUnpack), ElementName = "unit_unpack")]
		public BaseDocument Body { get; set; }

		/// <summary>
		/// These types are listed separately from the Body mapping, with different member names for
		/// 605 and 607, so adding a type in one place does not update the other.
		/// </summary>
		public static DocumentType[] SupportDocument = {
			DocumentType._391_ReturnToCirculation, DocumentType._415_MoveOrder, DocumentType._417_MoveDefective,
			DocumentType._416_RecipientReceived, DocumentType._431_MovePlace, DocumentType._441_MoveUnregisteredOrder,
			DocumentType._552_Withdrawal, DocumentType._601_MoveOrderNotification, DocumentType._605_NotifyRefusalSender,
			DocumentType._607_NotifyAccept, DocumentType._701_Accept, DocumentType._702_Posting, DocumentType._912_SsccUnpack
		};

		public override string ToString()
		{
			// Serializes with the default XmlSerializer settings, so the output carries its XML
			// declaration and default namespaces.
			var ser = new XmlSerializer(typeof(Document));

			using(var stream = new StringWriter()) {
				ser.Serialize(stream, this);
				return stream.ToString();
			}
		}

		public Document()
		{
		}

		public Document(BaseDocument doc)
		{
			Body = doc;
			// Each wrap gets a new OriginalId; reuse the existing Document object to keep the same
			// one.
			OriginalId = Guid.NewGuid();
		}
	}

#endregion

	[Ignore]
	public class Error
	{
		[XmlElement(ElementName = "object_id")]
		public virtual string ObjectId { get; set; }

		[XmlElement(ElementName = "error_code")]
		public virtual string Code { get; set; }

		[XmlElement(ElementName = "error_desc")]
		public virtual string Text { get; set; }

		public override string ToString()
		{
			// Example: "Ошибка 4: 123 - text" for code 4, object 123.
			return $"Ошибка {Code}: {ObjectId} - {Text}";
		}
	}

	public class OrderDetail
	{
		[XmlElement("sgtin")]
		public virtual string SgtinId { get; set; }

		[XmlIgnore]
		public virtual JsonSgtin Sgtin { get; set; }

		[XmlElement("sscc_detail")]
		public virtual SsccDetail SsccDetail { get; set; }

		[XmlElement("cost")]
		public virtual decimal Cost { get; set; }

		[XmlElement("vat_value")]
		public virtual decimal Vat { get; set; }
	}

	public class SsccDetail
	{
		[XmlElement("sscc")]
		public virtual string Sscc { get; set; }

		[XmlElement("detail")]
		public virtual SsccDetailItem[] Items { get; set; }
	}

	public class SsccDetailItem
	{
		/// <summary>
		/// Не xml, нужно для записи результата
		/// </summary>
		[XmlIgnore]
		public virtual string Sscc { get; set; }

		/// <summary>
		/// Используется при создании от сканированном документе для идентификации актов
		/// приемки от АТ
		/// </summary>
		[XmlElement("gtin")]
		public virtual string Gtin { get; set; }

		[XmlElement("series_number")]
		public virtual string Series { get; set; }

		[XmlElement("cost")]
		public virtual decimal Cost { get; set; }

		[XmlElement("vat_value")]
		public virtual decimal Vat { get; set; }
	}

	[XmlType("documents"), Ignore]
	public class XMLDocument
	{
		/// <summary>
		/// Starts with an empty result, so Result is never null unless reassigned.
		/// </summary>
		[XmlElement(ElementName = "result")]
		public _200_Result Result { get; set; } = new _200_Result();
	}

	/// <summary>
	/// Идет без прологового узла, потому символы экранировать не нужно сразу
	/// отправлять end.
	/// Название <объект действия>_<код действия>
	/// </summary>
	[XmlType("result"), Ignore]
	public class _200_Result : BaseDocument
	{
		[XmlAttribute(AttributeName = "accept_time")]
		public virtual DateTime AcceptTime { get; set; }

		[XmlElement(ElementName = "operation")]
		public virtual string Operation { get; set; }

		[XmlElement(ElementName = "operation_result")]
		public virtual OperationResult OperationResult { get; set; }

		[XmlElement(ElementName = "operation_id")]
		public virtual Guid OperationId { get; set; }

		[XmlElement(ElementName = "operation_comment")]
		public virtual string Comment { get; set; }

		[XmlElement(ElementName = "operation_warnings")]
		public virtual string[] Warnings { get; set; }

		[XmlElement(ElementName = "errors")]
		public virtual Error[] Errors { get; set; }

		public override BaseDocumentView CreateViewModel(IHsClient connect)
		{
			return new DrateMex.Net.Client.ViewModels.HonestSign._200_Result(connect, this);
		}

		public _200_Result()
		{
			// The type is fixed here so a deserialized result reports 200 even without an
			// action_id attribute.
			DocumentType = DocumentType._200_Result;
		}
	}
}
