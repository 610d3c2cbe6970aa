/*
 * Something ranked by optional product, producer and address ids, with a settable nullable
 * priority.
 */
using System;

namespace DrateMex.Net.Client.Models.Inventory {
	public interface IHasPriority {
		Guid? ProductId { get; }
		uint? ProducerId { get; }
		uint? AddressId { get; }
		int? Priority { get; set; }
	}
}
