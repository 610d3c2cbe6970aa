using System;

namespace DrateMex.Net.Client.Models.Inventory
{
	public partial class DisplacementDoc
	{
		// When the target address took the document in; the operations journal finds a posted
		// displacement by it.
		public virtual DateTime? AcceptDate { get; set; }
	}
}
