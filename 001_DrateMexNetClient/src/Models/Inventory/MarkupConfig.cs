using System;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// A markup of a type for a price band Begin..End at an address, capped for vital drugs by
	/// MaxMarkup (MaxSupplierMarkup caps the supplier's); a special markup belongs to its group.
	/// </summary>
	public class MarkupConfig
	{
		public virtual Guid Id { get; set; }
		// The settings whose markup scale this is (MarkupConfigs.SettingsId).
		public virtual Settings Settings { get; set; }
		public virtual Address Address { get; set; }
		public virtual MarkupType Type { get; set; }
		public virtual decimal Begin { get; set; }
		public virtual decimal End { get; set; }
		public virtual decimal Markup { get; set; }
		public virtual decimal MaxMarkup { get; set; }
		public virtual decimal MaxSupplierMarkup { get; set; }
		public virtual MarkupGroup MarkupGroup { get; set; }
		public virtual MarkupAssortment MarkupAssortment { get; set; }
	}
}
