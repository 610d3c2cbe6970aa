/*
 * Waybill list filter choices with Russian labels: all waybills, internet orders, changed rejects,
 * user-created, moved, fixed-price, and refusals; values run from zero in order.
 */
using System.ComponentModel;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;
using Caliburn.Micro;
using ReactiveUI.Fody.Helpers;

namespace DrateMex.Net.Client.ViewModels {
	public enum DocumentTypeFilter {
		[Description("Накладные")]
		Waybills,
		[Description("Накладная Интернет-Заказ")]
		InternetOrder,
		[Description("Накладная с забраковкой")]
		RejectChanged,
		[Description("Накладная, созданная пользователем")]
		CreatedByUser,
		[Description("Накладная перемещена")]
		MoveTo,
		[Description("Накладная с фиксированной ценой")]
		FixPrice,
		[Description("Отказ")]
		Rejects,
	}
}
