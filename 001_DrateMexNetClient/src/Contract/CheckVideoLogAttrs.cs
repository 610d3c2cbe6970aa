using System;

namespace DrateMex.Contract
{
	/// <summary>What the server is told about a till video: the check it shows and when it was recorded.</summary>
	public class CheckVideoLogAttrs
	{
		public virtual Guid Id { get; set; }
		public virtual Guid CheckId { get; set; }
		public virtual string NumberCheck { get; set; }
		public virtual DateTime DateCheck { get; set; }
		public virtual uint? LoginId { get; set; }
		public virtual DateTime StartVideo { get; set; }
		public virtual DateTime EndVideo { get; set; }
	}
}
