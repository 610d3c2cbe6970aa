/*
 * Dialog for entering prescription data for a check, prefilled from the check's discount value and
 * sum. Load fills the insurance company list and picks the first one. The chosen company's id is
 * copied into RecipeValues. OK closes the dialog only when validation passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class Recipe : SlimScreen, ICancelable
	{
		public bool WasCancelled { get; private set; }
		public Models.Inventory.Recipe RecipeValues { get; set; }
		public NotifyValue<List<InsuranceCompany>> InsuranceCompanies { get; set; }
		public NotifyValue<InsuranceCompany> InsuranceCompany { get; set; }

		public Recipe(Check check)
		{
			DisplayName = "Ввод данных по рецепту";
			// This stays true unless OK succeeds, so closing the dialog any other way counts as
			// cancelled.
			WasCancelled = true;
			RecipeValues = new Models.Inventory.Recipe {
				DiscountValue = check.DiscountType.DiscountValue,
				RecipeDate = DateTime.Now,
				Sum = check.Sum,
				IsSawed = false,
			};
			// A null selection leaves the previously stored company id unchanged.
			InsuranceCompany.Subscribe(e => {
				if (e != null)
					RecipeValues.InsuranceCompany = e.Id;
			});
		}

		public override async Task Load()
		{
			InsuranceCompanies.Value = await Query(s => s.Query<InsuranceCompany>().ToList()); 
			// A null or empty list gives no selection, and RecipeValues keeps whatever company id
			// it had.
			InsuranceCompany.Value = InsuranceCompanies.Value?.Count > 0 
				? InsuranceCompanies.Value.First() 
				: null;
		}

		public void OK()
		{
			// If validation fails, the dialog stays open and WasCancelled stays true.
			if (!IsValid(RecipeValues)) {
				return;
			}

			// запись рецепта, сгибка как бы произошла
			RecipeValues.IsSawed = true;
			WasCancelled = false;
			TryClose();
		}
	}
}
