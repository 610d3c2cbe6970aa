using System.Collections.Generic;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Results;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// The discount of the check in percent, offered from the chosen discount type, and the rounding of the check
	/// sum.
	/// </summary>
	public class Discount : SlimScreen, ICancelable
	{
		public Discount(decimal value, Rounding rounding)
		{
			DisplayName = "Скидка";
			WasCancelled = true;
			Value.Value = value;
			Rounding.Value = rounding;
		}

		public NotifyValue<decimal?> Value { get; set; }
		public NotifyValue<Rounding> Rounding { get; set; }
		public List<ValueDescription> Roundings { get; } = DescriptionHelper.GetDescriptions(typeof(Rounding));
		public bool WasCancelled { get; private set; }

		public void OK()
		{
			// Percentages stay below 100, as the discount types' own.
			if (Value.Value == null || Value.Value < 0 || Value.Value >= 100) {
				Manager.Warning("Скидка должна быть не меньше 0 и меньше 100%");
				return;
			}
			WasCancelled = false;
			TryClose();
		}
	}
}
