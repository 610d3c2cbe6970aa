/*
 * Kinds of bonus card operation: accrual or write-off, with Russian display labels.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models.Inventory {
	public enum BonusCardOperation {
		[Description("Начисление")]
		Accural,
		[Description("Списание")]
		WriteOff,
	}
}
