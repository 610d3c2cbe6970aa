namespace DrateMex.Net.Client.Models
{
	/// <summary>
	/// Requisites of the legal entity behind an address, printed on documents, and how it
	/// charges VAT.
	/// </summary>
	public class WaybillSettings
	{
		public virtual uint Id { get; set; }
		public virtual Settings Settings { get; set; }
		public virtual Address BelongsToAddress { get; set; }
		public virtual string Name { get; set; }
		public virtual string FullName { get; set; }
		public virtual string Address { get; set; }
		public virtual string OrgAddress { get; set; }
		public virtual string Inn { get; set; }
		public virtual string Kpp { get; set; }
		public virtual string Bank { get; set; }
		public virtual string Bik { get; set; }
		public virtual string Account { get; set; }
		public virtual string KorrAccount { get; set; }
		public virtual string Director { get; set; }
		public virtual string Accountant { get; set; }
		public virtual Taxation Taxation { get; set; }
		// The address of activity in the marking system (Честный знак) whose documents go with this entity.
		public virtual string HonestSignId { get; set; }
		// Whether retail prices include VAT, for vital drugs and for the other goods.
		public virtual bool IncludeNdsForVitallyImportant { get; set; }
		public virtual bool IncludeNds { get; set; }
	}
}
