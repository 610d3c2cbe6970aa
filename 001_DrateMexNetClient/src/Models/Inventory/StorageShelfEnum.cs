/*
 * Kind of storage place: storage shelf (0) or shop window (1).
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models.Inventory {
	public enum StorageShelfEnum
	{
		[Description("Место хранения")]
		StorageShelf = 0,
		[Description("Витрина")]
		ShopWindow = 1
	}
}
