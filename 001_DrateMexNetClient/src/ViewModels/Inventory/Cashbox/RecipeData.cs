using System;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;

namespace DrateMex.Net.Client.ViewModels.Inventory.Cashbox
{
	/// <summary>
	/// Prescription of one receipt line (series, number, date), sent to the register with the line. OK needs a
	/// number and a date not in the future; NotFill closes without a prescription.
	/// </summary>
	public class RecipeData : SlimScreen, ICancelable
	{
		private readonly Check check;
		private readonly CheckLine line;

		public RecipeData(Check check, CheckLine line)
		{
			DisplayName = $"Рецепт: {line.Product}";
			WasCancelled = true;
			this.check = check;
			this.line = line;
			Series.Value = line.CheckRecipe?.Series ?? "";
			Number.Value = line.CheckRecipe?.Number ?? "";
			Date.Value = line.CheckRecipe?.Date ?? DateTime.Today;
		}

		public bool WasCancelled { get; private set; }
		public NotifyValue<string> Series { get; set; }
		public NotifyValue<string> Number { get; set; }
		public NotifyValue<DateTime?> Date { get; set; }
		public NotifyValue<string> Warning { get; set; }

		public void OK()
		{
			if (String.IsNullOrWhiteSpace(Number.Value)) {
				Warning.Value = "Укажите номер рецепта";
				return;
			}
			if (Date.Value == null || Date.Value.Value.Date > DateTime.Today) {
				Warning.Value = "Дата рецепта не может быть позже сегодняшней";
				return;
			}
			line.CheckRecipe = line.CheckRecipe ?? new CheckRecipe();
			line.CheckRecipe.CheckGuidId = check.Id;
			line.CheckRecipe.CheckLineGuidId = line.Id;
			line.CheckRecipe.Series = Series.Value?.Trim() ?? "";
			line.CheckRecipe.Number = Number.Value.Trim();
			line.CheckRecipe.Date = Date.Value.Value.Date;
			// The register drivers send a prescription only once it is taken (IsSawed).
			line.CheckRecipe.IsSawed = true;
			WasCancelled = false;
			TryClose();
		}

		public void NotFill()
		{
			line.CheckRecipe = null;
			WasCancelled = false;
			TryClose();
		}
	}
}
