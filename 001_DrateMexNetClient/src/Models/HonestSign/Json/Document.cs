using System;
using Common.NHibernate;
using DrateMex.Net.Client.Helpers;
using Newtonsoft.Json;

namespace DrateMex.Net.Client.Models.HonestSign.Json
{
	/// <summary>
	/// A document of the marking system's incoming or outgoing list (metadata only; the XML is
	/// downloaded by id). Sender and Receiver arrive as subject or branch ids and the archive
	/// replaces them with names.
	/// </summary>
	[Ignore]
	public abstract class Document
	{
		[JsonProperty("document_id")]
		public virtual Guid Id { get; set; }

		[JsonProperty("date")]
		public virtual DateTime Date { get; set; }

		[JsonProperty("sender")]
		public virtual string Sender { get; set; }

		[JsonProperty("receiver")]
		public virtual string Receiver { get; set; }

		[JsonProperty("doc_type")]
		public virtual Xml.DocumentType DocType { get; set; }

		[JsonProperty("doc_status")]
		public virtual DocumentStatus? Status { get; set; }

		[JsonProperty("request_id")]
		public virtual Guid? RequestId { get; set; }

		[JsonIgnore]
		public virtual string SenderAddress { get; set; }

		[JsonIgnore]
		public virtual string ReceiverAddress { get; set; }

		// The connection the document was listed through; later downloads use the same one.
		[JsonIgnore]
		public virtual IHsClient Connect { get; set; }

		// The archive's search matches against this text.
		public override string ToString()
		{
			return $"{DocType.GetDescription()} {Id} {Date} {Sender} {SenderAddress} {Receiver} {ReceiverAddress}";
		}
	}

	[Ignore]
	public class IncomeDocument : Document
	{
		// The sending participant (system_subj_id), for when Sender is not a known branch.
		[JsonProperty("sender_sys_id")]
		public virtual Guid SenderSysId { get; set; }
	}

	[Ignore]
	public class OutcomeDocument : Document
	{
	}

	/// <summary>
	/// Date range of a document list request, "yyyy-MM-dd HH:mm:ss", both ends inclusive.
	/// </summary>
	[Ignore]
	public class DocumentFilter
	{
		[JsonProperty("start_date", NullValueHandling = NullValueHandling.Ignore)]
		public virtual string StartDate { get; set; }

		[JsonProperty("end_date", NullValueHandling = NullValueHandling.Ignore)]
		public virtual string EndDate { get; set; }
	}

	/// <summary>
	/// Answer to a sent document: the id the marking system gave it.
	/// </summary>
	[Ignore]
	public class UploadResult
	{
		[JsonProperty("document_id")]
		public virtual Guid DocumentId { get; set; }
	}
}
