/*
 * Contract for a discount card: a Guid id plus barcode, person, phone and email strings, all
 * settable.
 */
using System;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Models.Inventory
{
	public interface IDiscountCard
	{
		Guid Id { get; set; }
		string Barcode { get; set; }
		string Person  { get; set; }
		string Phone  { get; set; }
		string Email  { get; set; }
	}

}
