/*
 * Inventory kinds with Russian labels: whole, or partial by product, series, alphabet, storage
 * place or other.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models.Inventory {
	public enum Inventory2Type {
		/// <summary>
		/// None has an empty label and value zero, so a default field reads as no inventory type.
		/// </summary>
		[Description("")]
		None = 0,
		[Description("Полная инвентаризация")]
		Whole = 1,
		[Description("Частичная инвентаризация по продуктам")]
		PartialProduct = 2,
		[Description("Частичная инвентаризация по сериям")]
		PartialSeria = 3,
		[Description("Частичная инвентаризация по алфавитному указателю")]
		PartialAlphabet = 4,
		[Description("Частичная инвентаризация по местам хранения")]
		PartialStorageShelf = 5,
		[Description("Частичная инвентаризация")]
		PartialOther = 6
	}
}
