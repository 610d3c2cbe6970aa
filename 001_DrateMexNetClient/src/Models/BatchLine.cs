using System;
using DrateMex.Net.Client.Controls.Behaviors;
using Common.NHibernate;

namespace DrateMex.Net.Client.Models
{
	/// <summary>
	/// A line of the order batch (defecture) of an address: a catalog product, or only a barcode
	/// when the product is unknown. The quantity is edited inline in the grid.
	/// </summary>
	public class BatchLine : IInlineEditable
	{
		private uint? _value;

		public BatchLine()
		{
		}

		public BatchLine(Address address, Product product, Producer producer)
		{
			Address = address;
			Product = product;
			Producer = producer;
			ProductSynonym = product.Name;
			ProducerSynonym = producer?.Name;
		}

		public BatchLine(Address address, string barcode)
		{
			Address = address;
			Barcode = barcode;
		}

		public virtual uint Id { get; set; }
		public virtual Address Address { get; set; }
		public virtual Product Product { get; set; }
		public virtual Producer Producer { get; set; }
		public virtual string Barcode { get; set; }
		public virtual string ProductSynonym { get; set; }
		public virtual string ProducerSynonym { get; set; }
		public virtual uint Quantity { get; set; }
		public virtual string Comment { get; set; }
		public virtual string SupplierNames { get; set; }

		// The value being typed; it starts from Quantity and is copied there by the editor.
		[Ignore]
		public virtual uint Value
		{
			get => _value ?? Quantity;
			set => _value = value;
		}

		[Ignore]
		public virtual uint EditableValue => Value;
	}

	/// <summary>
	/// An order to a supplier; a new batch freezes the sent, unfrozen ones.
	/// </summary>
	public class Order
	{
		public virtual uint Id { get; set; }
		public virtual Address Address { get; set; }
		public virtual bool Send { get; set; }
		public virtual bool Frozen { get; set; }
	}
}
