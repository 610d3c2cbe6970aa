/*
 * FFD versions stored as the version times 100, so 1.05 becomes 105.
 */
namespace DrateMex.Net.Client.Models.Inventory {
	internal enum FFD : int {
		Unknown = 0,
		V1 = 100,
		V1_05 = 105,
		V1_1 = 110,
		V1_2 = 120,
	}
}
