using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Inventory;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// Creates a workstation's own catalog form (a known name plus a form) and its product, for goods
	/// the catalogue lacks. CurrentProduct holds the new product once OK succeeds.
	/// </summary>
	public class CreateCatalog : SlimScreen, ICancelable
	{
		public CreateCatalog()
		{
			DisplayName = "Создание товара";
			WasCancelled = true;
			// A chosen name brings its INN; another INN can still be picked.
			CurrentCatalogName.Subscribe(x => CurrentMnn.Value = x?.Mnn);
		}

		public bool WasCancelled { get; private set; }
		public NotifyValue<List<CatalogName>> CatalogNames { get; set; }
		public NotifyValue<CatalogName> CurrentCatalogName { get; set; }
		public NotifyValue<string> FormTerm { get; set; }
		public NotifyValue<List<Mnn>> Mnns { get; set; }
		public NotifyValue<Mnn> CurrentMnn { get; set; }
		public NotifyValue<List<Category>> Categorys { get; set; }
		public NotifyValue<Category> CurrentCategory { get; set; }
		public NotifyValue<bool> VitallyImportant { get; set; }
		public NotifyValue<bool> MandatoryList { get; set; }
		public NotifyValue<bool> Narcotic { get; set; }
		public NotifyValue<bool> Toxic { get; set; }
		public NotifyValue<bool> Combined { get; set; }
		public NotifyValue<bool> Other { get; set; }
		public NotifyValue<Product> CurrentProduct { get; set; }

		public override async Task Load()
		{
			CatalogNames.Value = await Query(s => s.Query<CatalogName>().Fetch(x => x.Mnn).OrderBy(x => x.Name).ToList());
			Mnns.Value = await Query(s => s.Query<Mnn>().OrderBy(x => x.Name).ToList());
			Categorys.Value = await Query(s => s.Query<Category>().ToList());
		}

		public async Task OK()
		{
			var name = CurrentCatalogName.Value;
			var form = FormTerm.Value?.Trim();
			if (name == null) {
				Manager.Warning("Не задано наименование");
				return;
			}
			if (String.IsNullOrEmpty(form)) {
				Manager.Warning("Не задана форма выпуска");
				return;
			}

			var catalog = new Catalog($"{name.Name} {form}") {
				Name = name,
				Form = form,
				Category = CurrentCategory.Value,
				VitallyImportant = VitallyImportant.Value,
				MandatoryList = MandatoryList.Value,
				Narcotic = Narcotic.Value,
				Toxic = Toxic.Value,
				Combined = Combined.Value,
				Other = Other.Value,
			};
			var product = new Product(catalog);
			await Session(s => {
				// The chosen INN is kept on the name, which is then sent like any new entity.
				if (name.Mnn?.Id != CurrentMnn.Value?.Id) {
					name.Mnn = CurrentMnn.Value;
					name.IsNew = true;
					s.Update(name);
				}
				s.Save(catalog);
				s.Save(product);
			});
			CurrentProduct.Value = product;
			WasCancelled = false;
			TryClose();
		}
	}
}
