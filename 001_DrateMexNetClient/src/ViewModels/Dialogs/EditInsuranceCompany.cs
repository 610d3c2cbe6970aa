/*
 * Dialog for adding or editing an insurance counterparty. Load replaces an id-only stub with the
 * stored record. OK validates the company, rejects a name or INN already held by another visible
 * company, saves it, signals the change and closes with WasCancelled false. CanWrite reflects
 * write permission on the reference book.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Results;
using NHibernate.Linq;
using ReactiveUI;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	public class EditInsuranceCompany : SlimScreen, ICancelable
	{
		public EditInsuranceCompany()
		{
			DisplayName = "Добавление страхового контрагента";
			Item.Value = new InsuranceCompany();
			WasCancelled = true;
		}

		public EditInsuranceCompany(Guid id)
		{
			DisplayName = "Редактирование страхового контрагента";
			Item.Value = new InsuranceCompany {
				Id = id
			};
			WasCancelled = true;
		}

		public bool WasCancelled { get; private set; }
		public NotifyValue<InsuranceCompany> Item { get; set; }
		public NotifyValue<bool> CanWrite { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();

			CanWrite.Value = Login.HasWritePermission(PermissionItem.ReferenceBook);
		}

		public override async Task Load()
		{
			// An empty Guid means a new company, so nothing is loaded.
			if (Item.Value.Id != Guid.Empty) {
				Item.Value = await Query(
					s => s.Query<InsuranceCompany>()
						.Where(x => x.Id == Item.Value.Id)
						.FirstOrDefault());
			}
		}

		public async Task OK()
		{
			if (!IsValid(Item.Value))
				return;

			// A single query finds any other visible company with the same name or the same Inn.
			var duplicate = await Session(x => x.Query<InsuranceCompany>()
				.Where(c => c.Name == Item.Value.Name || c.Inn == Item.Value.Inn)
				.Where(c => c.Id != Item.Value.Id && !c.Hidden)
				.FirstOrDefault());

			if (duplicate != null) {
				// A name match is reported first: a duplicate that shares both name and INN gets
				// the name message, and one that shares only the INN gets the INN message.
				if (Item.Value.Name == duplicate.Name) {
					Manager.Error($"Контрагент с указанным наименованием уже существует в справочнике!");
				}
				else {
					Manager.Error($"Контрагент с указанным ИНН уже существует в справочнике!");
				}
				return;
			}

			await Session(s => Item.Value.Save(s));
			NotifyDbChanged(typeof(InsuranceCompany));
			WasCancelled = false;
			TryClose();
		}
	}
}
