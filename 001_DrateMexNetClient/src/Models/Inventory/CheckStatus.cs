/*
 * Open or closed state of a check; Closed is zero, so it is the default.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models.Inventory
{
	public enum CheckStatus
	{
		[Description("Закрыт")]
		Closed = 0,
		[Description("Открыт")]
		Open = 1
	}
}
