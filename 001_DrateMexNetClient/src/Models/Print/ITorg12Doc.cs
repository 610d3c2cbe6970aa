/*
 * Data for printing a Torg12 waybill: a header and its lines with price, quantities, tax rate, tax
 * amount, sums, series, certificates and expiry.
 */
using System;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Models.Print {
	public interface ITorg12Doc {
		/// <summary>
		/// Date is the only settable header member; AccountingDate is read-only.
		/// </summary>
		DateTime Date { get; set; }
		DateTime AccountingDate { get; }
		Address Address { get; }
		string NumberDoc { get; }
	}

	public interface ITorg12Line {
		string Product { get; }
		string Producer { get; }
		decimal? Price { get; }
		decimal Quantity { get; }
		decimal NormalizedQuantity { get; }
		decimal Sum { get; }
		int? Nds { get; }
		decimal? NdsAmount { get; }
		decimal SumWithoutTax { get; }
		string SerialNumber { get; }
		string Certificates { get; }
		DateTime? Exp { get; }
		Stock Stock { get; }
	}
}
