/*
 * Availability of a stock line: available, in transit, quarantined or on hold for additional
 * delivery, with explicit values 0 to 3.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq.Expressions;

namespace DrateMex.Net.Client.Models.Inventory
{
	public enum StockStatus
	{
		[Description("Доступен")]
		Available = 0,
		[Description("В пути")]
		InTransit = 1,
		[Description("В карантине")]
		Quarantine = 2,
		[Description("Допоставка")]
		OnHold = 3
	}
}
