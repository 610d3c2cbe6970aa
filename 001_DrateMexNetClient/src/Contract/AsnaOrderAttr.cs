using System;
using System.ComponentModel;

namespace DrateMex.Contract
{
	/// <summary>A partner (marketplace) order as the server keeps it.</summary>
	public class AsnaOrderAttr
	{
		/// <summary>Statuses the pharmacy may still change itself.</summary>
		public static readonly AsnaOrderStatus[] StatusesEditableByStore = { AsnaOrderStatus.Created, AsnaOrderStatus.Assembled };

		// Not virtual: the client does not keep partner orders in its database.
		public Guid Id { get; set; }
		public uint AddressId { get; set; }
		public string Number { get; set; }
		public DateTime Date { get; set; }
		/// <summary>Until when the pharmacy keeps the assembled goods for the buyer.</summary>
		public DateTime? ReservedUntil { get; set; }

		public virtual AsnaOrderStatus Status { get; set; }

		/// <summary>Set by the server when an assembled order was withdrawn and its goods must go back to stock.</summary>
		public virtual bool IsDisassembledRequired { get; set; }
	}

	public enum AsnaOrderStatus
	{
		[Description("Создан")] Created,
		[Description("Собран")] Assembled,
		[Description("Оформлен")] Formalized,
	}
}
