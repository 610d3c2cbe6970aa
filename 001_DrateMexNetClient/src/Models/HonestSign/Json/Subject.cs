/*
 * Holds one subject record as exchanged in JSON, with JsonProperty binding each property to a
 * fixed key of the payload. The class only stores values, and nested addresses, the subject type
 * and the person's name come from their own types. The upper-case KPP and OGRN keys and the
 * lower-case kpp and ogrn keys are bound to separate properties, so both spellings can be read
 * side by side.
 */
using System;
using Common.NHibernate;
using Newtonsoft.Json;
using JsonPropertyAttribute = Newtonsoft.Json.JsonPropertyAttribute;

namespace DrateMex.Net.Client.Models.HonestSign.Json
{
	[Ignore]
	public class Subject
	{
		[JsonProperty(PropertyName = "system_subj_id")]
		public virtual Guid SystemSubjId { get; set; }

		[JsonProperty(PropertyName = "branches")]
		public virtual ResolvedFiasAddress[] Branches { get; set; }

		[JsonProperty(PropertyName = "safe_warehouses")]
		public virtual ResolvedFiasAddress[] Warehouses { get; set; }

		[JsonProperty(PropertyName = "inn")]
		public virtual string Inn { get; set; }

		/// <summary>
		/// Newtonsoft tries an exact key match before a case-insensitive one, so "KPP" fills this
		/// property and "kpp" fills Kpp1 instead of colliding; Ogrn and Ogrn1 split the same way.
		/// </summary>
		[JsonProperty(PropertyName = "KPP")]
		public virtual string Kpp { get; set; }

		[JsonProperty(PropertyName = "ORG_NAME")]
		public virtual string OrgName { get; set; }

		[JsonProperty(PropertyName = "OGRN")]
		public virtual string Ogrn { get; set; }

		[JsonProperty(PropertyName = "LAST_NAME")]
		public virtual string LastName { get; set; }

		[JsonProperty(PropertyName = "FIRST_NAME")]
		public virtual string FirstName { get; set; }

		[JsonProperty(PropertyName = "MIDDLE_NAME")]
		public virtual string MiddleName { get; set; }

		[JsonProperty(PropertyName = "entity_type")]
		public virtual SubjectType SubjectType { get; set; }

		[JsonProperty(PropertyName = "op_date")]
		public virtual SubjectData RequestDate { get; set; }

		/// <summary>
		/// This property is non-nullable, so a payload without op_exec_date leaves
		/// DateTime.MinValue here, and the same holds for RegDate.
		/// </summary>
		[JsonProperty(PropertyName = "op_exec_date")]
		public virtual DateTime RegFactDate { get; set; }

		[JsonProperty(PropertyName = "country_code")]
		public virtual string CountryCode { get; set; }

		[JsonProperty(PropertyName = "federal_subject_code")]
		public virtual string SubjectCode { get; set; }

		[JsonProperty(PropertyName = "itin")]
		public virtual string Itin { get; set; }

		[JsonProperty(PropertyName = "regNum")]
		public virtual string RegNumber { get; set; }

		[JsonProperty(PropertyName = "org_address")]
		public virtual ForeignAddress OrgAddress { get; set; }

		[JsonProperty(PropertyName = "kpp")]
		public virtual string Kpp1 { get; set; }

		[JsonProperty(PropertyName = "ogrn")]
		public virtual string Ogrn1 { get; set; }

		[JsonProperty(PropertyName = "regDate")]
		public virtual DateTime RegDate { get; set; }

		[JsonProperty(PropertyName = "chefs")]
		public virtual Fio Chefs { get; set; }

		/// <summary>
		/// This stays false when the payload has no state_gov_supplier key.
		/// </summary>
		[JsonProperty(PropertyName = "state_gov_supplier")]
		public virtual bool IsGovermentSupplier { get; set; }
	}
}
