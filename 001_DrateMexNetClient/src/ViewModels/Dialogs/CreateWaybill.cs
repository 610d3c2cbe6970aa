/*
 * Lets the user pick the supplier of a manual waybill and then writes the waybill. Load fills
 * allSuppliers once from catalogue suppliers and non-hidden own companies. Each Inn or Kpp change,
 * Load and Add rerun Filter over that cached list, so narrowing needs no new query. OK copies the
 * chosen supplier onto the Waybill, stamps the write time and creates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Common.Tools;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// Dialog of a manual waybill: the supplier (the list narrowed by the typed INN and KPP), the supplier's number
	/// and date. OK numbers and writes the waybill; WasCancelled stays true otherwise.
	/// </summary>
	public class CreateWaybill : SlimScreen, ICancelable
	{
		/// <summary>
		/// The unfiltered source of Suppliers; Filter only narrows it, so entries are only ever
		/// added here.
		/// </summary>
		private List<Supplier> allSuppliers = new List<Supplier>();

		public CreateWaybill(Waybill waybill)
		{
			Waybill = waybill;
			DisplayName = "Создание накладной";
			WasCancelled = true;
			Inn.Changed().Merge(Kpp.Changed()).Subscribe(_ => Filter());
		}

		public Waybill Waybill { get; }
		public bool WasCancelled { get; private set; }
		public NotifyValue<List<Supplier>> Suppliers { get; set; }
		public NotifyValue<Supplier> CurrentSupplier { get; set; }
		public NotifyValue<string> Inn { get; set; }
		public NotifyValue<string> Kpp { get; set; }

		public override async Task Load()
		{
			allSuppliers = await Query(s => s.Query<Supplier>().OrderBy(x => x.FullName).ToList()
				.Concat(s.Query<Company>().Where(x => !x.Hidden).ToList().Select(x => new Supplier(x))).ToList());
			Filter();
		}

		private void Filter()
		{
			var inn = Inn.Value?.Trim();
			var kpp = Kpp.Value?.Trim();
			// Both values match as prefixes: INN "77" keeps "7701234567" but drops "5077123456".
			// An empty box keeps every supplier, while a typed one drops suppliers with no INN or
			// KPP.
			Suppliers.Value = allSuppliers
				.Where(x => string.IsNullOrEmpty(inn) || x.Inn?.StartsWith(inn) == true)
				.Where(x => string.IsNullOrEmpty(kpp) || x.Kpp?.StartsWith(kpp) == true)
				.ToList();
			// The selection survives while it is still listed; otherwise a list narrowed to
			// exactly one supplier selects that one, and any other count clears the choice.
			if (!Suppliers.Value.Contains(CurrentSupplier.Value))
				CurrentSupplier.Value = Suppliers.Value.Count == 1 ? Suppliers.Value[0] : null;
		}

		// A new own counterparty (EditCompany) becomes a supplier of the list; its waybills name it by UserSupplierId.
		public async Task Add()
		{
			var edit = new EditCompany();
			await Dialog(edit);
			allSuppliers.Add(new Supplier(edit.Item.Value));
			Filter();
			// The new entry was appended, so Last() selects it.
			CurrentSupplier.Value = allSuppliers.Last();
		}

		public async Task OK()
		{
			if (CurrentSupplier.Value == null) {
				Manager.Warning("Не выбран поставщик");
				return;
			}
			if (string.IsNullOrWhiteSpace(Waybill.ProviderDocumentId)) {
				Manager.Warning("Не указан номер накладной");
				return;
			}
			// A custom supplier (an own company) is not stored as Supplier; the waybill refers to
			// it by the company's id instead, and carries its name in both cases.
			Waybill.Supplier = CurrentSupplier.Value.IsCustom ? null : CurrentSupplier.Value;
			Waybill.UserSupplierId = CurrentSupplier.Value.Company?.Id;
			Waybill.SupplierName = CurrentSupplier.Value.FullName;
			Waybill.WriteTime = SystemTime2.Now();
			await Execute(s => Waybill.Create(s, App, Login));
			WasCancelled = false;
			TryClose();
		}
	}
}
