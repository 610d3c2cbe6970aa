/*
 * Names a set of special-markup rules and the markup configs for one address. Both collections
 * start empty and are excluded from data-contract serialization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using NHibernate;
using Common.NHibernate;
using DrateMex.Net.Client.Models.Inventory;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace DrateMex.Net.Client.Models
{
	[Description("Группа специальных наценок")]
	public class MarkupGroup : BaseSync2
	{
		private Guid _tmpId = Guid.NewGuid();

		public MarkupGroup()
		{
			Config = new List<MarkupConfig>();
			Assortment = new List<MarkupAssortment>();
		}

		/// <summary>
		/// Only this constructor sets IsNew. An instance from the parameterless constructor keeps
		/// whatever IsNew the base gives it.
		/// </summary>
		public MarkupGroup(string name, Address address) : this()
		{
			Name = name;
			Address = address;
			IsNew = true;
		}

		public virtual Guid Id { get; set; }
		[Ignore]
		public virtual Guid TmpId => Id == Guid.Empty ? _tmpId : Id;

		[Display(Name = "Наименование")]
		public virtual string Name { get; set; }
		[IgnoreDataMember]
		public virtual Address Address { get; set; }
		[IgnoreDataMember]
		public virtual IList<MarkupConfig> Config { get; set; }
		[IgnoreDataMember]
		public virtual IList<MarkupAssortment> Assortment { get; set; }
	}
}
