using System;
using System.Collections.Generic;

namespace DrateMex.Net.Client.Models.Inventory.DiscountResponse
{
	/// <summary>
	/// The answer of the API server to GraphQL/LoadDiscount.graphql: the server's discounts of the asked kinds with
	/// their lines ("product of the day" offers).
	/// </summary>
	public class DiscountResponse
	{
		public List<Discount> Discounts { get; set; } = new List<Discount>();
	}

	public class Discount
	{
		// The id of the local DiscountType row.
		public Guid Id { get; set; }
		public string Description { get; set; }
		public DateTime? AutostartTime { get; set; }
		public DateTime? AutostopTime { get; set; }
		public List<DiscountLine> Lines { get; set; } = new List<DiscountLine>();
	}

	public class DiscountLine
	{
		public Guid Id { get; set; }
		public bool? Hide { get; set; }
		public decimal DiscountValue { get; set; }
		public DiscountMethod DiscountMethod { get; set; }
		public DiscountRounding Discount { get; set; }
		// A line names either one lot or a product (optionally of one producer).
		public DiscountStock Stock { get; set; }
		public DiscountProduct Product { get; set; }
		public DiscountProducer Producer { get; set; }
	}

	public class DiscountRounding
	{
		public Rounding Rounding { get; set; }
	}

	public class DiscountStock
	{
		public Guid GuidId { get; set; }
		public string Product { get; set; }
	}

	public class DiscountProduct
	{
		public Guid GuidId { get; set; }
	}

	public class DiscountProducer
	{
		public uint Id { get; set; }
	}
}
