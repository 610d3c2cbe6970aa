/*
 * Posting state of a document: not posted is 0, posted is 1.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models.Inventory
{
	public enum DocStatus
	{
		[Description("Не проведен")]
		Opened = 0,
		[Description("Проведен")]
		Closed = 1
	}
}
