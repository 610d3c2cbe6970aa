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
		public virtual uint PriceId { get; set; }
		public virtual DateTime SavePriceDate { get; set; }
		public virtual DateTime CreatedOn { get; set; }
	}

	// The tables of ordering that the batch (EditBatchLines) and the minimum residues read, with the columns they
	// read; ordering is not part of this program, so nothing here fills them.
	public class OrderLine
	{
		public virtual uint Id { get; set; }
		public virtual uint OrderId { get; set; }
		public virtual uint ProductId { get; set; }
		public virtual uint? ProducerId { get; set; }
		public virtual uint Count { get; set; }
	}

	public class SentOrder
	{
		public virtual uint Id { get; set; }
		public virtual uint ServerId { get; set; }
		public virtual uint PriceId { get; set; }
		public virtual uint AddressId { get; set; }
		public virtual DateTime SentOn { get; set; }
		public virtual DateTime CreatedOn { get; set; }
	}

	public class SentOrderLine
	{
		public virtual uint Id { get; set; }
		public virtual uint OrderId { get; set; }
		public virtual uint ServerOrderId { get; set; }
		public virtual uint ProductId { get; set; }
		public virtual uint? ProducerId { get; set; }
		public virtual uint Count { get; set; }
	}

	public class Price
	{
		public virtual uint Id { get; set; }
		public virtual uint PriceId { get; set; }
		public virtual string SupplierName { get; set; }
	}

	public class WaybillOrder
	{
		public virtual uint Id { get; set; }
		public virtual uint OrderLineId { get; set; }
	}

	public class OrderReject
	{
		public virtual uint Id { get; set; }
		public virtual uint AddressId { get; set; }
		public virtual DateTime WriteTime { get; set; }
	}

	public class OrderRejectLine
	{
		public virtual uint Id { get; set; }
		public virtual uint OrderRejectId { get; set; }
		public virtual uint OrderLineId { get; set; }
		public virtual uint ProductId { get; set; }
		public virtual uint? ProducerId { get; set; }
		public virtual uint Count { get; set; }
		public virtual uint? Ordered { get; set; }
	}

	public class Offer
	{
		public virtual uint Id { get; set; }
		public virtual uint ProductId { get; set; }
		public virtual uint? ProducerId { get; set; }
		public virtual uint? PromotionId { get; set; }
	}

	public class MPromotionsProduct
	{
		public virtual uint Id { get; set; }
		public virtual uint PromotionId { get; set; }
		public virtual Guid? ProductGuidId { get; set; }
		public virtual uint? ProducerId { get; set; }
		public virtual string Barcode { get; set; }
	}
}
