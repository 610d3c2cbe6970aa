/*
 * Data for printing a write-off act: a header with date, address, number and reason, and lines
 * with quantity, costs, sums and source stock.
 */
using System;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Models.Print {
	public interface IWriteoffActDoc {
		DateTime Date { get; }
		Address Address { get; }
		string NumberDoc { get; }
		string AddressName { get; }
		string ReasonName { get; }
	}

	public interface IWriteoffActLine {
		string Product { get; }
		string Producer { get; }
		string SerialNumber { get; }
		string Period { get; }
		/// <summary>
		/// Only the quantity is non-nullable; every cost and sum on a line may be null.
		/// </summary>
		decimal WriteoffActQuantity { get; }
		decimal? RetailCost { get; }
		decimal? SupplierSumWithoutNds { get; }
		decimal? WriteoffActRetailSum { get; }
		decimal? SupplierSum { get; }
		Stock Stock { get; }
	}
}
