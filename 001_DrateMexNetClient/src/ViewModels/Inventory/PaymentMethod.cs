/*
 * Payment method: card (0) or cash (1).
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.ViewModels.Inventory {
	public enum PaymentMethod
	{
		[Description("Карта")] Card,
		[Description("Наличные")] Cash
	}
}
