/*
 * Marking check modes numbered 0 to 3; Soft is the default.
 */
namespace DrateMex.Net.Client.Models.Inventory {
	public enum MarkingCheckMode {
		Soft = 0,
		Hard = 1,
		Mix = 2,
		Old = 3
	}
}
