/*
 * Keeps the reference list of doctors: it lists non-hidden doctors matching a search text, opens
 * add and edit dialogs, and deletes doctors. A Doctor change in the database or an edit of
 * SearchText reloads Items after a throttle. A database change alone reloads cross, the distinct
 * doctors named on non-hidden checks. Write permission on the reference book sets the Can flags.
 * Delete refuses when any target is in cross, and after deleting it signals a Doctor change.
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
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Parts;
using DrateMex.Net.Client.Views.Dialogs;
using DrateMex.Net.Client.Views.Inventory;
using Caliburn.Micro;
using NHibernate;
using NHibernate.Linq;
using ReactiveUI;
using PermissionItem = DrateMex.Net.Client.Models.PermissionItem;
using EditDoctor = DrateMex.Net.Client.ViewModels.Dialogs.EditDoctor;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class Doctors : SlimScreen
	{
		public Doctors()
		{
			DisplayName = "Справочник врачей";
			SelectedItems = new List<Doctor>();
			TrackDb(typeof(Doctor));
			// Typing and database changes share one throttled reload, so several quick keystrokes
			// collapse into a single query run after Consts.TextInputLoadTimeout.
			DbReloadToken
				.Merge(SearchText)
				.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.SelectMany(_ => RxQuery(LoadItems))
				.Subscribe(Items, CloseCancellation.Token);

			// cross is not throttled and does not follow SearchText, since its query does not use
			// the term.
			DbReloadToken.SelectMany(_ => RxQuery(LoadCross))
				.Subscribe(cross);
		}

		public NotifyValue<string> SearchText { get; set; }
		public NotifyValue<List<Doctor>> Items { get; set; }
		public List<Doctor> SelectedItems { get; set; }
		public NotifyValue<Doctor> CurrentItem { get; set; }
		/// <summary>
		/// Holds the doctors that appear on non-hidden checks; Delete refuses any of them.
		/// </summary>
		public NotifyValue<List<Doctor>> cross { get; set; }

		public NotifyValue<bool> CanAdd { get; set; }
		public NotifyValue<bool> CanEdit { get; set; }
		public NotifyValue<bool> CanDelete { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();

			var canWrite = Login.HasWritePermission(PermissionItem.ReferenceBook);
			CanAdd.Value = canWrite;
			CurrentItem.Subscribe(x => {
				// Edit and Delete need both a selected doctor and write permission. The permission
				// is read once, when the screen initialises.
				CanDelete.Value = x != null & canWrite;
				CanEdit.Value = x != null & canWrite;
			});
		}

		public List<Doctor> LoadItems(IStatelessSession s)
		{
			var term = SearchText.Value;
			// An empty term keeps every non-hidden doctor; otherwise only names containing the
			// term match.
			return s.Query<Doctor>()
				.Where(x => !x.Hidden && (String.IsNullOrEmpty(term) || x.Name.Contains(term)))
				.OrderBy(x => x.Name)
				.ToList();
		}

		public List<Doctor> LoadCross(IStatelessSession s)
		{
			// Checks with no doctor are skipped, and Distinct gives one entry per doctor however
			// many checks name it.
			return s.Query<Check>()
			.Where(c => !c.Hidden && c.Doctor != null)
			.OrderBy(c => c.Doctor)
			.Select(c => c.Doctor).Distinct().ToList();
		}


		public async Task Add()
		{
			var edit = new EditDoctor();
			await Caliburn.Micro.TaskExtensions.ExecuteAsync(new DialogResult(edit, false, false), null);
		}

		public async Task Edit()
		{
			await EnterItem();
		}

		public async Task EnterItem()
		{
			// EnterItem checks write permission itself rather than relying on CanEdit.
			if (CurrentItem.Value == null || !Login.HasWritePermission(PermissionItem.ReferenceBook))
				return;
			var edit = new EditDoctor(CurrentItem.Value);
			await Caliburn.Micro.TaskExtensions.ExecuteAsync(new DialogResult(edit, false, false), null);
		}

		public bool isBusyDoctor()
		{
			// The doctor counts as busy only once cross has loaded and is non-empty.
			return cross.HasValue && cross.Value.Count>0 && cross.Value.Contains(CurrentItem.Value);
		}

		public async Task Delete()
		{
			// The current item and every other selected item are checked for use.
			if (!CurrentItem.HasValue || isBusyDoctor()
				|| (cross.HasValue && SelectedItems.Any(x => cross.Value.Contains(x))))
				return;
			// With nothing selected, the current doctor becomes the only target; this adds it to
			// SelectedItems itself.
			if (!SelectedItems.Any())
				SelectedItems.Add(CurrentItem.Value);
			var multi = SelectedItems.Count > 1;
			if (!Confirm(multi ? "Удалить выбранные строки?" : "Удалить выбранную строку?"))
				return;
			// The targets are copied into an array before the session callback runs.
			var deleteDocs = SelectedItems.ToArray();
			await Session(s => {
				foreach (var d in deleteDocs) {
					var doctor = s.Load<Doctor>(d.Id);
					s.Delete(doctor);
				}
			});
			
			// The refresh and the Doctor change signal follow the session, so they come after the
			// deletes.
			UpdateData();
		}

		private void UpdateData()
		{
			Update();
			NotifyDbChanged(typeof(Doctor));
		}
	}
}
