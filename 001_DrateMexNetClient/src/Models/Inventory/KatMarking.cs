/*
 * Marking category: unmarked, per-item accounting, or volume-sort accounting, valued 0 to 2.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models.Inventory {
	public enum KatMarking {
		[Description("Немаркированный товар")]
		Unmarket = 0,
		[Description("Поэкземплярный учет")]
		Medikament = 1,
		[Description("Объемно-сортовой учет")]
		Water = 2
	}
}
