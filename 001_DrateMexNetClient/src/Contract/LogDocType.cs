using System.ComponentModel;

namespace DrateMex.Contract
{
	/// <summary>
	/// Document kinds of the operations journal filter. The numbers are those of InventoryDocType, because the
	/// server keeps DocumentLog.TypeDoc as that number and the journal filters on it. None holds the settings
	/// changes: ClientDocumentLog picks the member whose description starts their text.
	/// </summary>
	public enum LogDocType
	{
		[Description("Изменение настроек")] None = 0,
		[Description("Накладная")] Waybill = (int)InventoryDocType.Waybill,
		[Description("Излишки")] Инвентаризация = (int)InventoryDocType.Inventory,
		[Description("Переоценка")] Reassessment = (int)InventoryDocType.Reassessment,
		[Description("Списание")] WriteoffDoc = (int)InventoryDocType.Writeoff,
		[Description("Возврат поставщику")] Return = (int)InventoryDocType.Return,
		[Description("Внутреннее перемещение")] Displacement = (int)InventoryDocType.Displacement,
		[Description("Расходная накладная")] ShippingDoc = (int)InventoryDocType.Shipping,
		[Description("Инвентаризация")] Inventory = (int)InventoryDocType.Inventory2,
		[Description("Перемещение в карантин")] MoveToQuarantine = (int)InventoryDocType.Quarantine,
		[Description("Распаковка")] Unpacking = (int)InventoryDocType.Unpacking,
	}
}
