/*
 * Numbers each document kind and pairs it with a Russian display name through
 * DescriptionAttribute. The seventeen primary members hold the values 1 to 17. Every later member
 * is set to one of the primary members, so it shares that number and repeats its description.
 * Parsing any of these names gives the same value as its primary member.
 */
using System.ComponentModel;

namespace DrateMex.Contract
{
	/// <summary>
	/// Document kind; the number goes to the server and into type_doc columns (reports pin 1, 2, 3, 4, 5, 6, 8, 10
	/// and 12). The callers spell most kinds several ways: each extra spelling is an alias with the same value and
	/// the same description, since Enum.ToString may return any of them.
	/// </summary>
	public enum InventoryDocType
	{
		/// <summary>
		/// No member has the value 0, so default(InventoryDocType), or a column left at 0, is not a
		/// defined kind and has no description.
		/// </summary>
		[Description("Накладная")] Waybill = 1,
		[Description("Излишки")] Inventory = 2,
		[Description("Переоценка")] Reassessment = 3,
		[Description("Списание")] Writeoff = 4,
		[Description("Возврат поставщику")] Return = 5,
		[Description("Внутреннее перемещение")] Displacement = 6,
		[Description("Расходная накладная")] Shipping = 7,
		[Description("Инвентаризация")] Inventory2 = 8,
		[Description("Перемещение в карантин")] Quarantine = 9,
		[Description("Распаковка")] Unpacking = 10,
		[Description("Распаковка SSCC")] SsccUnpack = 11,
		[Description("Чек")] Check = 12,
		/// <summary>
		/// Kinds 13 to 17 have no aliases, so each of these values has exactly one name.
		/// </summary>
		[Description("Изменение остатка")] EditStock = 13,
		[Description("Отказ")] Reject = 14,
		[Description("Отказ клиента")] RejectClient = 15,
		[Description("Возврат между организациями")] ReturnBetweenOrg = 16,
		[Description("Списание между Z-отчетами")] WriteOffBetweenZReports = 17,

		/// <summary>
		/// Each alias is written as its primary member rather than as a number, so renumbering a
		/// primary moves its aliases with it. Enum.GetNames still lists every alias as a separate
		/// name, for example five extra names for the value 1.
		/// </summary>
		[Description("Накладная")] WaybillLine = Waybill,
		[Description("Накладная")] WayBill = Waybill,
		[Description("Накладная")] Income = Waybill,
		[Description("Накладная")] Warehouse = Waybill,
		[Description("Накладная")] MutualSettlements = Waybill,

		[Description("Излишки")] InventoryDoc = Inventory,
		[Description("Излишки")] Invent = Inventory,
		/// <summary>
		/// Order and WriteoffByInventory2 both store 2, the value of Inventory, not 8, the value of
		/// Inventory2.
		/// </summary>
		[Description("Излишки")] Order = Inventory,
		[Description("Излишки")] WriteoffByInventory2 = Inventory,

		[Description("Переоценка")] ReassessmentDoc = Reassessment,
		[Description("Переоценка")] ChangePrice = Reassessment,

		[Description("Списание")] WriteOff = Writeoff,
		[Description("Списание")] WriteoffDoc = Writeoff,
		[Description("Списание")] WriteoffAct = Writeoff,
		[Description("Списание")] ActWriteoff = Writeoff,

		[Description("Возврат поставщику")] ReturnDoc = Return,
		[Description("Возврат поставщику")] ReturnSupplier = Return,
		[Description("Возврат поставщику")] ReturnToSupplier = Return,
		[Description("Возврат поставщику")] WaybillReturn = Return,
		[Description("Возврат поставщику")] Reclamation = Return,

		[Description("Внутреннее перемещение")] DisplacementDoc = Displacement,
		[Description("Внутреннее перемещение")] DisplacementWaybill = Displacement,
		[Description("Внутреннее перемещение")] Move = Displacement,
		[Description("Внутреннее перемещение")] Displace = Displacement,
		[Description("Внутреннее перемещение")] InternalMovement = Displacement,
		[Description("Внутреннее перемещение")] Movement = Displacement,
		[Description("Внутреннее перемещение")] ReplenishInvoice = Displacement,

		[Description("Расходная накладная")] ShippingDoc = Shipping,
		[Description("Расходная накладная")] Ship = Shipping,
		[Description("Расходная накладная")] DirectShipping = Shipping,
		[Description("Расходная накладная")] ShippingInvoice = Shipping,
		[Description("Расходная накладная")] ShippingToClient = Shipping,
		[Description("Расходная накладная")] ExpenseInvoice = Shipping,

		[Description("Инвентаризация")] Inventory2Doc = Inventory2,
		/// <summary>
		/// Inventory2Doc and Delivery store 8.
		/// </summary>
		[Description("Инвентаризация")] Delivery = Inventory2,

		[Description("Перемещение в карантин")] QuarantineDoc = Quarantine,
		[Description("Перемещение в карантин")] MoveToQuarantine = Quarantine,

		[Description("Распаковка")] Unpack = Unpacking,

		/// <summary>
		/// BeforeUnpacking, UnpackSscc, RePackDoc and AggregationOrder store 11 along with
		/// SsccUnpack, while Unpack stores 10 along with Unpacking.
		/// </summary>
		[Description("Распаковка SSCC")] BeforeUnpacking = SsccUnpack,
		[Description("Распаковка SSCC")] UnpackSscc = SsccUnpack,
		[Description("Распаковка SSCC")] RePackDoc = SsccUnpack,
		[Description("Распаковка SSCC")] AggregationOrder = SsccUnpack,

		/// <summary>
		/// Checkout, CheckInvoice, Checked and Sales all store 12, the value of Check.
		/// </summary>
		[Description("Чек")] Checkout = Check,
		[Description("Чек")] CheckInvoice = Check,
		[Description("Чек")] Checked = Check,
		[Description("Чек")] Sales = Check,
	}
}
