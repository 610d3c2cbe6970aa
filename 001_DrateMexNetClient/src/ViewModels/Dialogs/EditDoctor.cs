/*
 * Dialog for adding or editing a doctor in the reference book. The constructors that take an id or
 * an existing Doctor hold only a stub, which Load replaces with the stored record whenever the id
 * is not empty. OK validates the doctor, lets Save refuse a name already used by another visible
 * doctor, and closes with WasCancelled false only after a successful save.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using NHibernate.Linq;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	public class EditDoctor : SlimScreen, ICancelable
	{
		public bool WasCancelled { get; private set; }
		public NotifyValue<Doctor> Item { get; set; }
		/// <summary>
		/// Save sets this flag and OK reads it to learn whether the record was written.
		/// </summary>
		private bool saved;

		public EditDoctor()
		{
			DisplayName = "Добавление врача";
			Item.Value = new Doctor();
			WasCancelled = true;
		}

		public EditDoctor(Guid id)
		{
			DisplayName = "Редактирование врача";
			Item.Value = new Doctor {
				Id = id
			};
			WasCancelled = true;
		}

		public EditDoctor(Doctor doctor)
		{
			DisplayName = "Редактирование врача";
			// Id and Name are copied into a new object, so the caller's Doctor is never edited
			// here.
			Item.Value = new Doctor {
				Id = doctor.Id,
				Name = doctor.Name
			};
			WasCancelled = true;
		}

		public override async Task Load()
		{
			if (Item.Value.Id != Guid.Empty) {
				Item.Value = await Query(
					s => s.Query<Doctor>()
						.Where(x => x.Id == Item.Value.Id)
						.FirstOrDefault());
			}
		}

		private async Task Save()
		{
			saved = false;
			// Looks for the same name on a different doctor that is not hidden. The record's own
			// id is excluded, so keeping its current name passes.
			var duplicate = await Session(x => x.Query<Doctor>()
				.Where(d => d.Name == Item.Value.Name)
				.Where(d => d.Id != Item.Value.Id && !d.Hidden)
				.FirstOrDefault());

			if (duplicate != null) {
				Manager.Error($"Врач с указанным именем уже существует в справочнике!");
				return;
			}

			await Session(s => Item.Value.Save(s));
			// Signals that Doctor data has changed, only after the save has completed.
			NotifyDbChanged(typeof(Doctor));
			saved = true;
		}

		/// <summary>
		/// The dialog stays open if Save refused a duplicate, so the edits are kept.
		/// </summary>
		public async Task OK()
		{
			if (!IsValid(Item.Value))
				return;

			await Save();
			if (!saved)
				return;
			WasCancelled = false;
			TryClose();
		}
	}
}
