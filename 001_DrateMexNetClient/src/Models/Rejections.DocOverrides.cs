using System.Collections.Generic;
using DrateMex.Contract;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Models
{
	// A batch halt downloaded from the marking system: a document without lines.
	public partial class Rejections
	{
		public override InventoryDocType GetDocType() => InventoryDocType.Reject;

		public override IList<BaseLine> GetLines() => new List<BaseLine>();
	}
}
