using Common.NHibernate;
using Newtonsoft.Json;

namespace DrateMex.Net.Client.Models.HonestSign.Json
{
	/// <summary>
	/// A marking code as the marking system's registry describes it (a unit of goods and its
	/// registration data). For the contents of a box Sscc holds the box code; Cost and Vat are not
	/// sent by the registry, the document viewers copy them from the document's line.
	/// </summary>
	[Ignore]
	public class JsonSgtin
	{
		[JsonProperty("sgtin")]
		public virtual string Id { get; set; }

		[JsonProperty("gtin")]
		public virtual string Gtin { get; set; }

		[JsonProperty("sscc")]
		public virtual string Sscc { get; set; }

		[JsonProperty("status")]
		public virtual SgtinStatus? Status { get; set; }

		[JsonProperty("prod_name")]
		public virtual string Trademark { get; set; }

		[JsonProperty("sell_name")]
		public virtual string Name { get; set; }

		[JsonProperty("prod_form_name")]
		public virtual string Form { get; set; }

		[JsonProperty("prod_d_name")]
		public virtual string Dosage { get; set; }

		[JsonProperty("reg_date")]
		public virtual string RegisterDate { get; set; }

		[JsonProperty("reg_number")]
		public virtual string RegisterNumber { get; set; }

		[JsonProperty("reg_holder")]
		public virtual string RegisterOwner { get; set; }

		[JsonIgnore]
		public virtual decimal? Cost { get; set; }

		[JsonIgnore]
		public virtual decimal? Vat { get; set; }
	}
}
