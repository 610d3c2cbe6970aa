/*
 * Carries one user record read from or written to JSON, binding each snake_case key to a property;
 * the class holds data only and has no behaviour.
 */
using System;
using Common.NHibernate;
using Newtonsoft.Json;

namespace DrateMex.Net.Client.Models.HonestSign.Json
{
	[Ignore]
	public class User
	{
		[JsonProperty(PropertyName = "user_id")]
		public Guid UserId { get; set; }

		[JsonProperty(PropertyName = "last_name")]
		public string LastName { get; set; }

		[JsonProperty(PropertyName = "first_name")]
		public string FirstName { get; set; }

		[JsonProperty(PropertyName = "middle_name")]
		public string MiddleName { get; set; }

		/// <summary>
		/// This stays null when the payload omits groups and is not replaced by an empty array.
		/// </summary>
		[JsonProperty(PropertyName = "groups")]
		public string[] Groups { get; set; }

		[JsonProperty(PropertyName = "sys_id")]
		public Guid SysId { get; set; }

		[JsonProperty(PropertyName = "position")]
		public string Staff { get; set; }

		[JsonProperty(PropertyName = "is_admin")]
		public bool IsAdmin { get; set; }
	}
}
