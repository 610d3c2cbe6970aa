using System;

namespace DrateMex.Net.Client.Models.Inventory
{
	public partial class DisplacementDoc
	{
		// When the document was posted (its close date then, kept after a receipt changes that); the
		// operations journal finds a posted displacement by it.
		public virtual DateTime? AcceptDate { get; set; }
	}
}
