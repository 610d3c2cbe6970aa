using System.ComponentModel;

namespace DrateMex.Contract
{
	/// <summary>A partner (marketplace) order as the server keeps it.</summary>
	public class AsnaOrderAttr
	{
		/// <summary>Statuses the pharmacy may still change itself.</summary>
		public static readonly AsnaOrderStatus[] StatusesEditableByStore = { AsnaOrderStatus.Created, AsnaOrderStatus.Assembled };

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
