/*
 * Read-only data for printing an inventory act: a header with date, address, number and reason,
 * and lines with product, quantity, costs, sums and source stock.
 */
using System;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Models.Print {
	public interface IInventoryActDoc {
		DateTime Date { get; }
		Address Address { get; }
		string NumberDoc { get; }
		string AddressName { get; }
		string ReasonName { get; }
	}

	public interface IInventoryActLine {
		string Product { get; }
		string Producer { get; }
		string SerialNumber { get; }
		string Period { get; }
		decimal InventoryActQuantity { get; }
		decimal? SupplierCost { get; }
		decimal? RetailCost { get; }
		decimal InventoryActRetailSum { get; }
		Stock Stock { get; }
	}
}
