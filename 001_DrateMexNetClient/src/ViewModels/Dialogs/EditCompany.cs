/*
 * A dialog view model that adds or edits a counterparty company and checks that its name and Inn
 * are unique before saving. The parameterless constructor starts a blank company. The id
 * constructor stores only the Id, and Load replaces it with the stored record. HsIdent and HsOut
 * act as a pair of opposite switches that decide whether WriteoffSgtin or ShipperId is cleared on
 * save.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	public class EditCompany : SlimScreen, ICancelable
	{
		public EditCompany()
		{
			DisplayName = "Добавление контрагента";
			Item.Value = new Company();
			WasCancelled = true;

			// The two subscriptions keep the flags opposite: setting HsIdent to true sets HsOut to
			// false, and setting HsOut to true sets HsIdent to false.
			HsIdent.Subscribe(x => HsOut.Value = !x);
			HsOut.Subscribe(x => HsIdent.Value = !x);
		}

		public EditCompany(Guid id)
		{
			DisplayName = "Редактирование контрагента";
			Item.Value = new Company { Id = id };
			WasCancelled = true;

			HsIdent.Subscribe(x => HsOut.Value = !x);
			HsOut.Subscribe(x => HsIdent.Value = !x);
		}

		public bool WasCancelled { get; private set; }
		public NotifyValue<Company> Item { get; set; }
		public NotifyValue<bool> CanWrite { get; set; }
		public NotifyValue<bool> HsIdent { get; set; }
		public NotifyValue<bool> HsOut { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();
			CanWrite.Value = Login.HasWritePermission(PermissionItem.ReferenceBook);
		}

		public override async Task Load()
		{
			// Guid.Empty marks a new company, so a database load happens only in edit mode.
			if (Item.Value.Id != Guid.Empty) {
				Item.Value = await Query(s => s.Query<Company>()
					.FirstOrDefault(x => x.Id == Item.Value.Id));
			}

			// For example, ShipperId "X" with WriteoffSgtin false gives HsOut false, so HsIdent
			// becomes true.
			HsOut.Value = string.IsNullOrEmpty(Item.Value.ShipperId) || Item.Value.WriteoffSgtin;
		}

		public async Task OK()
		{
			if (!IsValid(Item.Value)) {
				return;
			}

			// The company is excluded by its own Id, so an edit does not conflict with itself.
			var exist = await Session(s => s.Query<Company>().FirstOrDefault(x => (x.Name == Item.Value.Name || x.Inn == Item.Value.Inn) &&
																				  x.Id != Item.Value.Id && !x.Hidden));
			if (exist != null) {
				// If both the name and the Inn match, the name message is shown.
				if (Item.Value.Name == exist.Name) {
					Manager.Error("Контрагент с указанным наименованием уже существует в справочнике!");
				}
				else {
					Manager.Error("Контрагент с указанным ИНН уже существует в справочнике!");
				}

				return;
			}

			// Since the flags are opposite, at most one of these two clean-ups runs.
			if (HsIdent) {
				Item.Value.WriteoffSgtin = false;
			}
			if (HsOut && Item.Value.WriteoffSgtin) {
				Item.Value.ShipperId = null;
			}

			await Session(s => Item.Value.Save(s));
			// Tells other views that company data has changed.
			NotifyDbChanged(typeof(Company));
			WasCancelled = false;
			TryClose();
		}
	}
}
