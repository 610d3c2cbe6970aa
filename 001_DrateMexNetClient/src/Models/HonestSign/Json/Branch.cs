using System;
using Common.NHibernate;
using Newtonsoft.Json;

namespace DrateMex.Net.Client.Models.HonestSign.Json
{
	/// <summary>
	/// A place of activity of a participant, from the registry of branches.
	/// </summary>
	[Ignore]
	public class Branch
	{
		[JsonProperty("id")]
		public virtual string BranchId { get; set; }

		[JsonProperty("org_name")]
		public virtual string OrgName { get; set; }

		[JsonProperty("address")]
		public virtual Address Address { get; set; }
	}

	/// <summary>
	/// A place (branch or safe-keeping warehouse) of the participant's own profile with its
	/// address as the address registry resolved it.
	/// </summary>
	[Ignore]
	public class ResolvedFiasAddress
	{
		[JsonProperty("id")]
		public virtual string AddressId { get; set; }

		[JsonProperty("address_resolved")]
		public virtual AddressResolved AddressResolved { get; set; }
	}

	/// <summary>
	/// A participant the marking system lists as a counterparty of ours.
	/// </summary>
	[Ignore]
	public class TrustedPartner
	{
		[JsonProperty("system_subj_id")]
		public virtual Guid SystemSubjId { get; set; }

		[JsonProperty("org_name")]
		public virtual string OrgName { get; set; }

		[JsonProperty("inn")]
		public virtual string Inn { get; set; }
	}

	/// <summary>
	/// The "op_date" object of a participant profile; the program keeps it but reads none of it.
	/// </summary>
	[Ignore]
	public class SubjectData
	{
	}

	/// <summary>
	/// The "chefs" object of a participant profile (its head); the program reads none of it.
	/// </summary>
	[Ignore]
	public class Fio
	{
	}
}
