/*
 * Edits one product list, found by id. It loads the list with its address and lines and mirrors
 * those lines into the bindable Lines collection. It then adds, removes or re-targets lines. Add
 * and Delete change both CatalogList.Value.Lines and Lines, so the two stay in step. Every change
 * goes through Save, which writes the list in a session and signals a CatalogList change. Save
 * also runs when the screen is deactivated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Inventory;
using Common.Tools;
using Microsoft.Win32;
using NHibernate.Linq;
using ReactiveUI;
using System.Reactive;
using Common.NHibernate;
using NHibernate;


namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class EditCatalogList : SlimScreen
	{
		private Guid id;

		public EditCatalogList(Guid id)
		{
			this.id = id;
			DisplayName = "Список товаров";
			Lines = new ReactiveCollection<CatalogListItem>();
			IsView = true;
			// A new CatalogList value replaces the displayed lines wholesale, and null empties
			// them.
			CatalogList.Subscribe(x => {
				if (x != null)
					CollectionHelper.Reset(Lines, x.Lines);
				else
					CollectionHelper.Reset(Lines, new List<CatalogListItem>());
			});
		}

		public NotifyValue<CatalogList> CatalogList { get; set; }
		public ReactiveCollection<CatalogListItem> Lines { get; set; }
		public NotifyValue<CatalogListItem> CurrentLine { get; set; }
		public NotifyValue<bool> CanAdd { get; set; }
		public NotifyValue<bool> CanDelete { get; set; }
		public NotifyValue<bool> CanEditLine { get; set; }

		public override async Task Load()
		{
			// The address and each line's product come in with the list. If no list has this id,
			// First throws.
			CatalogList.Value = await Query(s => s.Query<CatalogList>()
					.Fetch(x => x.Address)
					.Where(x => x.Id == id)
					.FetchMany(x => x.Lines)
						.ThenFetch(x => x.Catalog)
					.ToArray()
					.First());
			DisplayName = "Редактирование списка товаров " + CatalogList.Value?.Name;
		}

		protected override void OnInitialize()
		{
			base.OnInitialize();

			var canWrite = Login.HasWritePermission(PermissionItem.ReferenceBook);
			CanAdd.Value = canWrite;
			CurrentLine.Subscribe(x => {
				CanDelete.Value = x != null & canWrite;
				CanEditLine.Value = x != null & canWrite;
			});
		}
		protected override void OnDeactivate(bool close)
		{
			base.OnDeactivate(close);
			// OnDeactivate is not async, so the save task is handed to Util.LogResult instead of
			// being awaited.
			Util.LogResult(Save());
		}

		public async Task Add()
		{
			var edit = new Catalogs();
			await Dialog(edit, false, true);
			if (!edit.WasCancelled) {
				// Each product picked in the Catalogs dialog becomes a new line, and one save
				// follows all the additions.
				foreach (var c in edit.SelectedItems) {
					var item = new CatalogListItem(CatalogList.Value, c);
					CatalogList.Value.Lines.Add(item);
					Lines.Add(item);
				}
				await Save();
			}
		}

		public async Task Delete()
		{
			// CanDelete already combines write permission with a selected line.
			if (!CanDelete) {
				return;
			}
			var value = CurrentLine.Value;
			CatalogList.Value.Lines.Remove(value);
			Lines.Remove(value);
			await Save();
		}

		public async Task EditLine()
		{
			// Write permission is checked again here, as well as through CanEditLine.
			if (!CanEditLine || !Login.HasWritePermission(PermissionItem.ReferenceBook)) {
				return;
			}

			var edit = new EditCatalogListItem(CurrentLine.Value);
			await Dialog(edit, false, false);
			// The dialog edits a copy it reloads: the chosen product is taken from it.
			if (!edit.WasCancelled)
				CurrentLine.Value.Catalog = edit.Line.Value.Catalog;
			// The save runs even when the dialog was cancelled.
			await Save();
		}

		public Task EnterLine()
		{
			return EditLine();
		}

		private async Task Save()
		{
			await Session(s => {
				CatalogList.Value.Save(s);
				s.Update(CatalogList.Value);
			});
			NotifyDbChanged(typeof(CatalogList));
		}

	}
}
