/*
 * Bonus kinds with explicit values 0 to 2; None is the zero default.
 */
namespace DrateMex.Net.Client.Models.Inventory {
	public enum BonusType {
		None = 0,
		Markup = 1,
		Junk = 2,
	}
}
