/*
 * Dialog that edits a storage shelf item passed in by the caller. The catalog search and the value
 * field write straight into that item. OK only validates and checks for duplicates without saving,
 * which leaves persistence to whoever opened the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using Dapper;
using Microsoft.Win32;
using NHibernate;
using NHibernate.Linq;
using ReactiveUI;


namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class AddStorageShelf : SlimScreen, ICancelable
	{
		public AddStorageShelf(StorageShelf item)
		{
			DisplayName = "Добавление места хранения";
			WasCancelled = true;
			Item = item;
		}

		public bool WasCancelled { get; private set; }
		public StorageShelf Item { get; set; }

		public NotifyValue<List<Catalog>> Catalogs { get; set; }
		public NotifyValue<Catalog> CurrentCatalog { get; set; }
		public NotifyValue<string> CatalogTerm { get; set; }
		public NotifyValue<bool> IsCatalogOpen { get; set; }
		public NotifyValue<string> Value { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();

			Catalogs = CatalogTerm.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.Select(t => RxQuery(s => {
					if (CurrentCatalog.Value?.FullName == t) {
						return Catalogs.Value;
					}
					t = t?.Trim();
					return Catalog.Search(s, t);
				}))
				.Switch()
				.ToValue(CloseCancellation);

			// Each selection and edit is copied into Item as it happens, so the caller's object
			// reflects changes immediately.
			CurrentCatalog.Subscribe(x => Item.Catalog = x);
			Value.Subscribe(x => Item.Value = x);
		}

		private bool CheckExist(uint addressId, Guid catalogGuidId, StorageShelfEnum type)
		{
			// Blocks on the query result; only non-hidden shelves with the same address, catalog
			// GUID and type count as duplicates.
			return Env.Query(s => s.Query<StorageShelf>().Where(x => !x.Hidden)
				.Any(x => x.Address.Id == addressId
				&& x.Catalog.GuidId == catalogGuidId 
				&& x.Type == type)).Result;
		}

		public void OK()
		{
			if (!IsValid(Item)) {
				return;
			}

			if (CheckExist(Item.Address.Id, Item.Catalog.GuidId, Item.Type))
			{
				Manager.Warning("Место хранения для этого товара уже назначено");
				return;
			}

			// Cleared only when validation passes and no duplicate exists.
			WasCancelled = false;
			TryClose();
		}
	}
}
