/*
 * Stages of a transfer document: reserve, handed over, received, numbered from zero.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models.Inventory
{
	public enum DisplacementDocStatus
	{
		[Description("Резерв")]
		New,
		[Description("Передано")]
		Posted,
		[Description("Получено")]
		Received
	}
}
