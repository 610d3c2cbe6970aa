/*
 * Defines two JSON shapes for warehouses: WarehouseFilter holds the optional criteria of a query,
 * and Warehouse holds one warehouse record with its address, owning organisation and status. Both
 * classes only bind properties to payload keys.
 */
using System;
using Common.NHibernate;
using Newtonsoft.Json;

namespace DrateMex.Net.Client.Models.HonestSign.Json
{
	[Ignore]
	public class WarehouseFilter
	{
		[JsonProperty(PropertyName = "warehouse_id")]
		public virtual string WarehouseId { get; set; }

		/// <summary>
		/// HouseId is nullable, like Status, so a filter can leave the house or the status unset.
		/// </summary>
		[JsonProperty(PropertyName = "houseguid")]
		public Guid? HouseId { get; set; }

		[JsonProperty(PropertyName = "status")]
		public virtual BranchStatus? Status { get; set; }
	}

	[Ignore]
	public class Warehouse
	{
		[JsonProperty(PropertyName = "id")]
		public string WarehouseId { get; set; }

		[JsonProperty(PropertyName = "federal_subject_code")]
		public string SubjectCode { get; set; }

		[JsonProperty(PropertyName = "federal_subject_name")]
		public string SubjectName { get; set; }

		[JsonProperty(PropertyName = "org_name")]
		public string OrgName { get; set; }

		[JsonProperty(PropertyName = "inn")]
		public string Inn { get; set; }

		[JsonProperty(PropertyName = "work_list")]
		public string[] WorkList { get; set; }

		[JsonProperty(PropertyName = "address")]
		public Address Address { get; set; }

		[JsonProperty(PropertyName = "warehouse_inn")]
		public string WarehouseInn { get; set; }

		[JsonProperty(PropertyName = "warehouse_org_name")]
		public string WarehouseOrgName { get; set; }

		[JsonProperty(PropertyName = "status")]
		public BranchStatus Status { get; set; }

		/// <summary>
		/// This property is non-nullable, so a record without suspension_date gives
		/// DateTime.MinValue rather than null; Status likewise falls back to the enum's default
		/// value.
		/// </summary>
		[JsonProperty(PropertyName = "suspension_date")]
		public DateTime SuspensionDate { get; set; }
	}
}
