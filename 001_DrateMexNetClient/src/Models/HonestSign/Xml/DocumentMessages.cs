/*
 * Document classes that XmlSerializer turns into XML elements and reads back, one class per
 * document type, each named by its XmlType. Every document class derives from BaseDocument, and
 * its constructor stamps the matching DocumentType plus any defaults. Deserialization overwrites
 * those defaults only when the element is present. Most document classes override CreateViewModel
 * to wrap themselves in the view model of the same name. Shared helper classes shape the
 * order_details payloads, either as flat code lists, "union" items, or mixed sgtin/sscc sequences.
 * Document dates travel as "dd.MM.yyyy" strings through an ignored DateTime paired with a string
 * proxy.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;
using DrateMex.Net.Client.ViewModels.HonestSign;
using Common.NHibernate;

namespace DrateMex.Net.Client.Models.HonestSign.Xml
{
	[Ignore, XmlType("return_to_circulation")]
	public class _391_ReturnToCirculation : BaseDocument, IBaseDocumentInfo
	{
		public _391_ReturnToCirculation()
		{
			DocumentType = DocumentType._391_ReturnToCirculation;
		}

		[XmlElement("subject_id")]
		public virtual string SubjectId { get; set; }

		[XmlElement("operation_date")]
		public virtual DateTime OperationDate { get; set; }

		[XmlElement("withdrawal_reason")]
		public virtual int WithdrawalReason { get; set; }

		[XmlElement("reason_return")]
		public virtual int ReasonReturn { get; set; }

		/// <summary>
		/// Codes go inside &lt;order_details&gt; as repeated &lt;sgtin&gt; children, with no extra
		/// list wrapper.
		/// </summary>
		[XmlElement("order_details")]
		public virtual SgtinDetail Sgtins { get; set; }
	}

	/// <summary>
	/// XmlElement on an array flattens it, so each string becomes its own &lt;sgtin&gt; element in
	/// array order. A null or empty array writes no &lt;sgtin&gt; elements.
	/// </summary>
	public class SgtinDetail
	{
		[XmlElement("sgtin")]
		public virtual string[] Sgtin { get; set; }
	}

	[Ignore, XmlType("move_order")]
	public class _415_MoveOrder : BaseDocument, IBaseDocumentInfo
	{
		/// <summary>
		/// Own and Sale are only starting values. A parsed &lt;source&gt; or &lt;contract_type&gt;
		/// replaces them, and a missing one leaves them as they are.
		/// </summary>
		public _415_MoveOrder()
		{
			DocumentType = DocumentType._415_MoveOrder;
			FundsType = FundsType.Own;
			ContractType = ContractType.Sale;
		}

		[XmlElement("subject_id")]
		public virtual string SubjectId { get; set; }

		[XmlElement("receiver_id")]
		public virtual string ReceiverId { get; set; }

		[XmlElement("operation_date")]
		public virtual DateTime OperationDate { get; set; }

		[XmlElement("doc_num")]
		public virtual string DocumentNumber { get; set; }

		/// <summary>
		/// Kept out of the XML so that ProxyDocumentDate alone controls the wire format of
		/// doc_date.
		/// </summary>
		[XmlIgnore]
		public virtual DateTime DocumentDate { get; set; }

		/// <summary>
		/// Writing keeps only day, month and year, so the time of day is lost. A value read back
		/// comes out at midnight.
		/// </summary>
		[XmlElement("doc_date")]
		public virtual string ProxyDocumentDate
		{
			get => DocumentDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
			// Read in the same fixed form on any machine, whatever its culture.
			set => DocumentDate = DateTime.ParseExact(value, "dd.MM.yyyy", CultureInfo.InvariantCulture);
		}

		[XmlElement("turnover_type")]
		public virtual TurnoverType TurnoverType { get; set; }

		[XmlElement("source")]
		public virtual FundsType FundsType { get; set; }

		[XmlElement("contract_type")]
		public virtual ContractType ContractType { get; set; }

		[XmlElement("contract_num")]
		public virtual string ContractNumber { get; set; }

		[XmlElement("order_details")]
		public virtual ShipmentOrder Orders { get; set; }

		/// <summary>
		/// The full type name is needed because this model class shadows the imported view model of
		/// the same name. The view model receives this instance, not a copy.
		/// </summary>
		public override BaseDocumentView CreateViewModel(IHsClient connect)
		{
			return new DrateMex.Net.Client.ViewModels.HonestSign._415_MoveOrder(connect, this);
		}
	}

	[Ignore, XmlType("receive_order")]
	public class _416_RecipientReceived : BaseDocument, IBaseDocumentInfo
	{
		public _416_RecipientReceived()
		{
			DocumentType = DocumentType._416_RecipientReceived;
		}

		[XmlElement("subject_id")]
		public virtual string SubjectId { get; set; }

		[XmlElement("shipper_id")]
		public virtual string ShipperId { get; set; }

		[XmlElement("operation_date")]
		public virtual DateTime OperationDate { get; set; }

		[XmlElement("doc_num")]
		public virtual string DocumentNumber { get; set; }

		[XmlIgnore]
		public virtual DateTime DocumentDate { get; set; }

		[XmlElement("doc_date")]
		public virtual string ProxyDocumentDate
		{
			// ParseExact accepts only this exact pattern. A day or month without its leading zero,
			// or a different separator, throws FormatException while reading.
			get => DocumentDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
			set => DocumentDate = DateTime.ParseExact(value, "dd.MM.yyyy", CultureInfo.InvariantCulture);
		}

		[XmlElement("receive_type")]
		public virtual ReceiveType ReceiveType { get; set; }

		[XmlElement("source")]
		public virtual FundsType FundsType { get; set; }

		[XmlElement("contract_type")]
		public virtual ContractType ContractType { get; set; }

		[XmlElement("contract_num")]
		public virtual string ContractNumber { get; set; }

		/// <summary>
		/// Unlike _417 and _431, the items here are "union" elements, each read into an
		/// OrderDetail.
		/// </summary>
		[XmlElement("order_details")]
		public virtual ReceiveOrder Orders { get; set; }

		public override BaseDocumentView CreateViewModel(IHsClient connect)
		{
			return new DrateMex.Net.Client.ViewModels.HonestSign._416_RecipientReceived(connect, this);
		}
	}

	[Ignore]
	public class ReceiveOrder
	{
		/// <summary>
		/// Each OrderDetail becomes a repeated &lt;union&gt; element directly inside order_details.
		/// ShipmentOrder has the same shape.
		/// </summary>
		[XmlElement("union")]
		public virtual OrderDetail[] Items { get; set; }
	}

	[Ignore, XmlType("move_return")]
	public class _417_MoveDefective : BaseDocument, IBaseDocumentInfo
	{
		public _417_MoveDefective()
		{
			DocumentType = DocumentType._417_MoveDefective;
		}

		[XmlElement("subject_id")]
		public virtual string SubjectId { get; set; }

		[XmlElement("receiver_id")]
		public virtual string ReceiverId { get; set; }

		[XmlElement("operation_date")]
		public virtual DateTime OperationDate { get; set; }

		[XmlElement("doc_num")]
		public virtual string DocumentNumber { get; set; }

		[XmlIgnore]
		public virtual DateTime DocumentDate { get; set; }

		[XmlElement("doc_date")]
		public virtual string ProxyDocumentDate
		{
			get => DocumentDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
			set => DocumentDate = DateTime.ParseExact(value, "dd.MM.yyyy", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Holds plain string codes in two separate lists, unlike the typed mixed list used by
		/// _431.
		/// </summary>
		[XmlElement("order_details")]
		public virtual SgtinSsccDetail SgtinSscc { get; set; }

		public override BaseDocumentView CreateViewModel(IHsClient connect)
		{
			return new DrateMex.Net.Client.ViewModels.HonestSign._417_MoveDefective(connect, this);
		}
	}

	/// <summary>
	/// When written, every &lt;sgtin&gt; comes before every &lt;sscc&gt;, in declaration order. The
	/// interleaving of the two kinds is therefore not preserved on output.
	/// </summary>
	public class SgtinSsccDetail
	{
		[XmlElement("sgtin")]
		public virtual string[] Sgtin { get; set; }

		[XmlElement("sscc")]
		public virtual string[] Sscc { get; set; }
	}

	[Ignore, XmlType("move_place")]
	public class _431_MovePlace : BaseDocument, IBaseDocumentInfo
	{
		public _431_MovePlace()
		{
			DocumentType = DocumentType._431_MovePlace;
		}

		[XmlElement("subject_id")]
		public virtual string SubjectId { get; set; }

		[XmlElement("receiver_id")]
		public virtual string ReceiverId { get; set; }

		[XmlElement("operation_date")]
		public virtual DateTime OperationDate { get; set; }

		[XmlElement("doc_num")]
		public virtual string DocumentNumber { get; set; }

		[XmlIgnore]
		public virtual DateTime DocumentDate { get; set; }

		[XmlElement("doc_date")]
		public virtual string ProxyDocumentDate
		{
			get => DocumentDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
			set => DocumentDate = DateTime.ParseExact(value, "dd.MM.yyyy", CultureInfo.InvariantCulture);
		}

		[XmlElement("order_details")]
		public virtual MoveOrderDetail Orders { get; set; }

		public override BaseDocumentView CreateViewModel(IHsClient connect)
		{
			return new DrateMex.Net.Client.ViewModels.HonestSign._431_MovePlace(connect, this);
		}
	}

	/// <summary>
	/// Makes one mixed list in which the element name follows each item's runtime type.
	/// </summary>
	[Ignore]
	public class MoveOrderDetail
	{
		/// <summary>
		/// On output, Items of [SgtinValue, SsccValue, SgtinValue] becomes
		/// &lt;sgtin/&gt;&lt;sscc/&gt;&lt;sgtin/&gt; in that same order. On input, the element name
		/// decides which of the two types is created. Both listed types must be assignable to
		/// SsccOrSgtin.
		/// </summary>
		[XmlElement(typeof(SgtinValue), ElementName = "sgtin")]
		[XmlElement(typeof(SsccValue), ElementName = "sscc")]
		public virtual SsccOrSgtin[] Items { get; set; }
	}

	/// <summary>
	/// Display is XmlIgnore, so it is only for showing the value and never reaches the XML.
	/// </summary>
	[Ignore]
	public class HSInn
	{
		[XmlElement("inn")]
		public virtual string Inn { get; set; }


		[Ignore, XmlIgnore]
		public virtual string Display => "ИНН: " + Inn;
	}

	/// <summary>
	/// Has no members of its own. It exists so that an &lt;fl&gt; element maps to a distinct type
	/// that carries only the inn.
	/// </summary>
	[Ignore, XmlType("fl")]
	public class FlInn : HSInn
	{
	}

	/// <summary>
	/// Adds &lt;kpp&gt; after the inherited &lt;inn&gt; and extends Display to show both values.
	/// </summary>
	[Ignore, XmlType("ul")]
	public class UlInn : HSInn
	{
		[XmlElement("kpp")]
		public virtual string Kpp { get; set; }

		[Ignore, XmlIgnore]
		public override string Display => "ИНН: " + Inn + " / КПП: " + Kpp;
	}

	/// <summary>
	/// The element name picks the concrete type: &lt;ul&gt; reads as UlInn and &lt;fl&gt; as FlInn.
	/// On writing, the instance's type picks the name.
	/// </summary>
	[Ignore]
	public class ReceiverInn
	{
		[XmlElement(Type = typeof(UlInn), ElementName = "ul")]
		[XmlElement(Type = typeof(FlInn), ElementName = "fl")]
		public virtual HSInn Inn { get; set; }
	}

	/// <summary>
	/// Both children are serialized when set, so a receiver can be given by INN details, by id, or
	/// by both.
	/// </summary>
	[Ignore]
	public class ReceiverInfo
	{
		[XmlElement("receiver_inn")]
		public virtual ReceiverInn Info { get; set; }

		[XmlElement("receiver_id")]
		public virtual string ReceiverId { get; set; }
	}

	[Ignore, XmlType("move_unregistered_order")]
	public class _441_MoveUnregisteredOrder : BaseDocument, IBaseDocumentInfo
	{
		public _441_MoveUnregisteredOrder()
		{
			DocumentType = DocumentType._441_MoveUnregisteredOrder;
			// Only ContractType gets a default here. This document has no source or turnover_type
			// elements.
			ContractType = ContractType.Sale;
		}

		[XmlElement("subject_id")]
		public virtual string SubjectId { get; set; }

		[XmlElement("operation_date")]
		public virtual DateTime OperationDate { get; set; }

		[XmlElement("receiver_info")]
		public virtual ReceiverInfo Receiver { get; set; }

		[XmlElement("contract_type")]
		public virtual ContractType ContractType { get; set; }

		[XmlElement("doc_num")]
		public virtual string DocumentNumber { get; set; }

		[XmlIgnore]
		public virtual DateTime DocumentDate { get; set; }

		[XmlElement("doc_date")]
		public virtual string ProxyDocumentDate
		{
			get => DocumentDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
			set => DocumentDate = DateTime.ParseExact(value, "dd.MM.yyyy", CultureInfo.InvariantCulture);
		}
		[XmlElement("order_details")]
		public virtual ShipmentOrder Orders { get; set; }

		public override BaseDocumentView CreateViewModel(IHsClient connect)
		{
			return new DrateMex.Net.Client.ViewModels.HonestSign._441_MoveUnregisteredOrder(connect, this);
		}
	}

	[Ignore, XmlType("withdrawal")]
	public class _552_Withdrawal : BaseDocument, IBaseDocumentInfo
	{
		/// <summary>
		/// The property initializer runs before the constructor body, so Writeoff is already set
		/// when DocumentType is assigned.
		/// </summary>
		[XmlElement("withdrawal_type")]
		public virtual WithdrawalType WithdrawalType { get; set; } = WithdrawalType.Writeoff;

		public _552_Withdrawal()
		{
			DocumentType = DocumentType._552_Withdrawal;
		}

		[XmlElement("subject_id")]
		public virtual string SubjectId { get; set; }

		[XmlElement("operation_date")]
		public virtual DateTime OperationDate { get; set; }

		[XmlElement("doc_num")]
		public virtual string DocumentNumber { get; set; }

		[XmlIgnore]
		public virtual DateTime DocumentDate { get; set; }

		[XmlElement("doc_date")]
		public virtual string ProxyDocumentDate
		{
			get => DocumentDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
			set => DocumentDate = DateTime.ParseExact(value, "dd.MM.yyyy", CultureInfo.InvariantCulture);
		}

		[XmlElement("export_country_code")]
		public virtual string Country { get; set; }

		[XmlElement("order_details")]
		public virtual WithdrawalOrderDetail Orders { get; set; }

		public override BaseDocumentView CreateViewModel(IHsClient connect)
		{
			return new DrateMex.Net.Client.ViewModels.HonestSign._552_Withdrawal(connect, this);
		}
	}

	/// <summary>
	/// Same mixed sgtin/sscc shape as MoveOrderDetail, with order kept by runtime type.
	/// </summary>
	[Ignore]
	public class WithdrawalOrderDetail
	{
		[XmlElement(typeof(SgtinValue), ElementName = "sgtin")]
		[XmlElement(typeof(SsccValue), ElementName = "sscc")]
		public virtual SsccOrSgtin[] Items { get; set; }
	}

	[Ignore, XmlType("move_order_notification")]
	public class _601_MoveOrderNotification : BaseDocument, IBaseDocumentInfo
	{
		/// <summary>
		/// Uses the same fields and defaults as _415_MoveOrder under a different XmlType and
		/// DocumentType.
		/// </summary>
		public _601_MoveOrderNotification()
		{
			DocumentType = DocumentType._601_MoveOrderNotification;
			FundsType = FundsType.Own;
			ContractType = ContractType.Sale;
		}

		[XmlElement("subject_id")]
		public virtual string SubjectId { get; set; }

		[XmlElement("receiver_id")]
		public virtual string ReceiverId { get; set; }

		[XmlElement("operation_date")]
		public virtual DateTime OperationDate { get; set; }

		[XmlElement("doc_num")]
		public virtual string DocumentNumber { get; set; }

		[XmlIgnore]
		public virtual DateTime DocumentDate { get; set; }

		[XmlElement("doc_date")]
		public virtual string ProxyDocumentDate
		{
			get => DocumentDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
			set => DocumentDate = DateTime.ParseExact(value, "dd.MM.yyyy", CultureInfo.InvariantCulture);
		}

		[XmlElement("turnover_type")]
		public virtual TurnoverType TurnoverType { get; set; }

		[XmlElement("source")]
		public virtual FundsType FundsType { get; set; }

		[XmlElement("contract_type")]
		public virtual ContractType ContractType { get; set; }

		[XmlElement("contract_num")]
		public virtual string ContractNumber { get; set; }

		[XmlElement("order_details")]
		public virtual ShipmentOrder Orders { get; set; }

		public override BaseDocumentView CreateViewModel(IHsClient connect)
		{
			return new DrateMex.Net.Client.ViewModels.HonestSign._601_MoveOrderNotification(connect, this);
		}
	}

	/// <summary>
	/// Each OrderDetail is written as a repeated &lt;union&gt; element.
	/// </summary>
	[Ignore]
	public class ShipmentOrder
	{
		[XmlElement("union")]
		public virtual OrderDetail[] Items { get; set; }
	}

	[Ignore,XmlType("refusal_sender_notification")]
	public class _605_RefusalSenderNotification : BaseDocument, IBaseDocumentInfo
	{
		public _605_RefusalSenderNotification()
		{
			DocumentType = DocumentType._605_NotifyRefusalSender;
		}

		[XmlElement("subject_id")]
		public virtual string SubjectId { get; set; }

		[XmlElement("operation_date")]
		public virtual DateTime OperationDate { get; set; }

		[XmlElement("receiver_id")]
		public virtual string ReceiverId { get; set; }

		[XmlElement("reason")]
		public virtual string Reason { get; set; }

		/// <summary>
		/// XmlSerializer writes a bool as lowercase "true" or "false".
		/// </summary>
		[XmlElement("confirm_paused")]
		public virtual bool Paused { get; set; }

		/// <summary>
		/// Unlike the move documents, these notifications carry their items as OrderDetails, not as
		/// ShipmentOrder or ReceiveOrder.
		/// </summary>
		[XmlElement("order_details")]
		public virtual OrderDetails Orders { get; set; }

		public override BaseDocumentView CreateViewModel(IHsClient connect)
		{
			return new DrateMex.Net.Client.ViewModels.HonestSign._605_RefusalSenderNotification(connect, this);
		}
	}

	[Ignore, XmlType("accept_notification")]
	public class _607_AcceptNotification : BaseDocument, IBaseDocumentInfo
	{
		public _607_AcceptNotification()
		{
			DocumentType = DocumentType._607_NotifyAccept;
		}

		[XmlElement("subject_id")]
		public virtual string SubjectId { get; set; }

		[XmlElement("counterparty_id")]
		public virtual string CounterPartyId { get; set; }

		[XmlElement("operation_date")]
		public virtual DateTime OperationDate { get; set; }

		[XmlElement("confirm_paused")]
		public virtual bool Paused { get; set; }

		[XmlElement("order_details")]
		public virtual OrderDetails Orders { get; set; }

		public override BaseDocumentView CreateViewModel(IHsClient connect)
		{
			return new DrateMex.Net.Client.ViewModels.HonestSign._607_AcceptNotification(connect, this);
		}
	}

	/// <summary>
	/// Same field set as _607_AcceptNotification under the "accept" XmlType.
	/// </summary>
	[Ignore, XmlType("accept")]
	public class _701_Accept : BaseDocument, IBaseDocumentInfo
	{
		public _701_Accept()
		{
			DocumentType = DocumentType._701_Accept;
		}

		[XmlElement("subject_id")]
		public virtual string SubjectId { get; set; }

		[XmlElement("counterparty_id")]
		public virtual string CounterPartyId { get; set; }

		[XmlElement("operation_date")]
		public virtual DateTime OperationDate { get; set; }

		[XmlElement("confirm_paused")]
		public virtual bool Paused { get; set; }

		[XmlElement("order_details")]
		public virtual OrderDetails Orders { get; set; }

		public override BaseDocumentView CreateViewModel(IHsClient connect)
		{
			return new DrateMex.Net.Client.ViewModels.HonestSign._701_Accept(connect, this);
		}
	}

	/// <summary>
	/// A flat inn/kpp pair, without the ul/fl choice that ReceiverInn uses.
	/// </summary>
	[Ignore]
	public class ShipperInfo
	{
		[XmlElement("inn")]
		public virtual string Inn { get; set; }

		[XmlElement("kpp")]
		public virtual string Kpp { get; set; }

		[Ignore, XmlIgnore]
		public virtual string Display => "ИНН: " + Inn + " / КПП: " + Kpp;
	}

	[Ignore, XmlType("posting")]
	public class _702_Posting : BaseDocument, IBaseDocumentInfo
	{
		/// <summary>
		/// Starts as Receipt before the constructor runs. A parsed &lt;receive_type&gt; replaces
		/// it.
		/// </summary>
		[XmlElement("receive_type")]
		public virtual ReceiveType ReceiveType { get; set; } = ReceiveType.Receipt;

		public _702_Posting()
		{
			DocumentType = DocumentType._702_Posting;
			ContractType = ContractType.Sale;
		}

		[XmlElement("subject_id")]
		public virtual string SubjectId { get; set; }

		[XmlElement("shipper_info")]
		public virtual ShipperInfo ShipperInfo { get; set; }

		[XmlElement("operation_date")]
		public virtual DateTime OperationDate { get; set; }

		[XmlElement("doc_num")]
		public virtual string DocumentNumber { get; set; }

		[XmlIgnore]
		public virtual DateTime DocumentDate { get; set; }

		[XmlElement("doc_date")]
		public virtual string ProxyDocumentDate
		{
			get => DocumentDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
			set => DocumentDate = DateTime.ParseExact(value, "dd.MM.yyyy", CultureInfo.InvariantCulture);
		}

		[XmlElement("contract_type")]
		public virtual ContractType ContractType { get; set; }

		[XmlElement("source")]
		public virtual FundsType FundsType { get; set; }

		[XmlElement("contract_num")]
		public virtual string ContractNumber { get; set; }

		[XmlElement("order_details")]
		public virtual ReceiveOrder Orders { get; set; }

		public override BaseDocumentView CreateViewModel(IHsClient connect)
		{
			return new DrateMex.Net.Client.ViewModels.HonestSign._702_Posting(connect, this);
		}
	}

	[Ignore]
	[XmlType("unit_unpack")]
	public class _912_SsccUnpack : BaseDocument, IBaseDocumentInfo
	{
		public _912_SsccUnpack()
		{
			DocumentType = DocumentType._912_SsccUnpack;
		}

		[XmlElement("subject_id")]
		public virtual string SubjectId { get; set; }

		[XmlElement("operation_date")]
		public virtual DateTime OperationDate { get; set; }

		/// <summary>
		/// Defaults to true, so the element is written as "true" unless it is cleared.
		/// </summary>
		[XmlElement("is_recursive")]
		public virtual bool UnpackAllHierarchy { get; set; } = true;

		/// <summary>
		/// The sscc codes sit directly under the document element as repeated siblings, with no
		/// order_details wrapper.
		/// </summary>
		[XmlElement(ElementName = "sscc")]
		public virtual string[] Ssccs { get; set; }

		public override BaseDocumentView CreateViewModel(IHsClient connect)
		{
			return new DrateMex.Net.Client.ViewModels.HonestSign._912_SsccUnpack(connect, this);
		}
	}
}
