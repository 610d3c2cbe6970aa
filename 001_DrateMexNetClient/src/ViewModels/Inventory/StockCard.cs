/*
 * Rows of a stock-by-address table. StockAddress holds one address's quantities and takes its name
 * from Address, which gives null when there is no address. StockAddressTotal has the same quantity
 * columns under a fixed label for the totals row.
 */
using DrateMex.Net.Client.Models;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class StockAddress
	{
		public Address Address { get; set; }
		public string AddressName => Address?.Name;

		public decimal DeliveryQuantity { get; set; }
		public decimal Quantity { get; set; }
		public decimal ReservedQuantity { get; set; }
		public decimal WaitConfirmSgtinQuantity { get; set; }
	}

	public class StockAddressTotal
	{
		public decimal DeliveryQuantity { get; set; }
		public decimal Quantity { get; set; }
		public decimal ReservedQuantity { get; set; }
		public decimal WaitConfirmSgtinQuantity { get; set; }

		public string AddressName { get; set; } = "Итого:";
	}
}
