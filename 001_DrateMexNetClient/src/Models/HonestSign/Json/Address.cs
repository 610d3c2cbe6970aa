/*
 * DTOs that Newtonsoft.Json fills from snake_case JSON fields through their JsonProperty names.
 * ForeignAddress also builds one display line from its parts, and AddressResolved pairs a
 * resolution code with an address string.
 */
using System;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.HonestSign;
using Common.NHibernate;
using GraphQL;
using Newtonsoft.Json;

namespace DrateMex.Net.Client.Models.HonestSign.Json
{
	[Ignore]
	public class Address
	{
		[JsonProperty("aoguid")]
		public virtual Guid AddressId { get; set; }

		[JsonProperty("houseguid")]
		public virtual Guid HouseId { get; set; }

		[JsonProperty("address_description")]
		public virtual string Description { get; set; }
	}

	[Ignore]
	public class ForeignAddress
	{
		[JsonProperty("city")]
		public virtual string City { get; set; }

		[JsonProperty("country_code")]
		public virtual string CountryCode { get; set; }

		[JsonProperty("postal_code")]
		public virtual string PostalCode { get; set; }

		[JsonProperty("region")]
		public virtual string Region { get; set; }

		[JsonProperty("locality")]
		public virtual string Locality { get; set; }

		[JsonProperty("street")]
		public virtual string Street { get; set; }

		[JsonProperty("house")]
		public virtual string House { get; set; }

		[JsonProperty("corpus")]
		public virtual string Corpus { get; set; }

		[JsonProperty("litera")]
		public virtual string Litera { get; set; }

		[JsonProperty("room")]
		public virtual string Room { get; set; }

		/// <summary>
		/// Joins the parts in a fixed order and keeps every separator even when a part is null or
		/// empty, because interpolation writes null as nothing. Locality stands in only when City
		/// is null or empty. House, Corpus and Litera run together with no space. Example:
		/// PostalCode "101000", City null, Locality "Town", Street "Main", House "5", Corpus "A",
		/// Litera null, Room "3" gives "101000, Town, Main, д. 5A, оф. 3".
		/// </summary>
		public override string ToString()
		{
			return $"{PostalCode}, {(!string.IsNullOrEmpty(City) ? City : Locality)}, {Street}, д. {House}{Corpus}{Litera}, оф. {Room}";
		}
	}

	/// <summary>
	/// The JSON "code" value is read into the AddressResolvedResult type, and "address" is kept as
	/// a plain string.
	/// </summary>
	[Ignore]
	public class AddressResolved
	{
		[JsonProperty("code")]
		public virtual AddressResolvedResult Code { get; set; }

		[JsonProperty("address")]
		public virtual string Address { get; set; }
	}
}
