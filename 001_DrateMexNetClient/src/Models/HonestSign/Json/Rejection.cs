using System;
using Common.NHibernate;
using Newtonsoft.Json;

namespace DrateMex.Net.Client.Models.HonestSign.Json
{
	/// <summary>
	/// One page of batch halts ("забраковка") from the marking system's registry; Total counts every
	/// halt matching the filter, so the caller pages with RejectionRequest.StartFrom.
	/// </summary>
	[Ignore]
	public class RejectionResult
	{
		[JsonProperty("entries")]
		public virtual RejectionResultEntrie[] Items { get; set; } = new RejectionResultEntrie[0];

		[JsonProperty("total")]
		public virtual int Total { get; set; }
	}

	/// <summary>
	/// A halt (HaltType 0) or its lifting (HaltType 1) of one batch of one GTIN.
	/// </summary>
	[Ignore]
	public class RejectionResultEntrie
	{
		[JsonProperty("inn")]
		public virtual string Inn { get; set; }

		[JsonProperty("sgtin_count")]
		public virtual int SgtinCount { get; set; }

		[JsonProperty("gtin")]
		public virtual string Gtin { get; set; }

		[JsonProperty("halt_doc_date")]
		public virtual DateTime HaltDocDate { get; set; }

		[JsonProperty("halt_date")]
		public virtual DateTime HaltDate { get; set; }

		[JsonProperty("op_date")]
		public virtual DateTime OpDate { get; set; }

		[JsonProperty("batch")]
		public virtual string batch { get; set; }

		[JsonProperty("halt_doc_num")]
		public virtual string HaltDocNum { get; set; }

		[JsonProperty("halt_id")]
		public virtual string HaltId { get; set; }

		[JsonProperty("halt_type")]
		public virtual int HaltType { get; set; }

		[JsonProperty("reg_date")]
		public virtual DateTime RegDate { get; set; }

		[JsonProperty("reg_number")]
		public virtual string RegNum { get; set; }
	}

	/// <summary>
	/// Body of a halt list request: a page of Count entries from StartFrom.
	/// </summary>
	[Ignore]
	public class RejectionRequest
	{
		[JsonProperty("count")]
		public virtual int Count { get; set; }

		[JsonProperty("start_from")]
		public virtual int StartFrom { get; set; }

		[JsonProperty("filter")]
		public virtual RejectionRequestFiter Filter { get; set; }
	}

	[Ignore]
	public class RejectionRequestFiter
	{
		// "yyyy-MM-dd": halts whose halt document is dated from this day on.
		[JsonProperty("start_halt_doc_date")]
		public virtual string StartHaltDocDate { get; set; }
	}
}
