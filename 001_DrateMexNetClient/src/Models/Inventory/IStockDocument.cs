/*
 * Read-only view of a stock document: id, number, display name, from and to texts, date, optional
 * user.
 */
using System;
using System.ComponentModel;

namespace DrateMex.Net.Client.Models.Inventory
{
	public interface IStockDocument
	{
		Guid Id { get; }
		string NumberDoc { get; }
		string DisplayName { get;}
		string FromIn { get; }
		string OutTo { get; }
		DateTime Date { get; }
		uint? UserId { get; }
	}
}
