/*
 * A dialog that edits or creates one product-list line by picking a product from a searchable
 * catalog. A new line gets its list at construction, and an existing line is reloaded by Id in
 * Load. Each pick in CurrentCatalog is written straight onto Line.Value.Catalog. WasCancelled
 * starts true and becomes false only when OK passes validation, so any other close counts as
 * cancelled.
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
using DrateMex.Net.Client.Models.Results;
using NHibernate.Linq;
using Common.NHibernate;
using log4net;
using NHibernate;
using NHibernate.Criterion;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class EditCatalogListItem : SlimScreen, ICancelable
	{
		public bool WasCancelled { get; private set; }

		public NotifyValue<CatalogListItem> Line { get; set; }

		public EditCatalogListItem(CatalogList catalogList)
		{
			DisplayName = "Добавление";
			Line.Value = new CatalogListItem {
				CatalogList = catalogList
			};
			WasCancelled = true;
		}

		public EditCatalogListItem(CatalogListItem line)
		{
			DisplayName = "Редактирование";
			Line.Value = line;
			WasCancelled = true;
		}

		public NotifyValue<List<Catalog>> Catalogs { get; set; }
		public NotifyValue<Catalog> CurrentCatalog { get; set; }
		public NotifyValue<string> CatalogTerm { get; set; }

		public override async Task Load()
		{
			// Guid.Empty marks an unsaved line, which has nothing to reload. A saved line is
			// replaced by a fresh copy, so later edits go to that copy and not to the caller's
			// object.
			if (Line.Value.Id != Guid.Empty) {
				Line.Value = await Query(s => s.Query<CatalogListItem>()
					.Where(x => x.Id == Line.Value.Id)
					.Fetch(x => x.Catalog)
					.FirstOrDefault());
			}
			CurrentCatalog.Value = Line.Value.Catalog;
			// From here on, each product picked in CurrentCatalog sets the line's product.
			CurrentCatalog.Subscribe(x => {
				Line.Value.Catalog = x;
			});

			CatalogTerm.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.SelectMany(t => RxQuery(s => CurrentCatalog.Value == null || CurrentCatalog.Value.FullName != t
					? Catalog.Search(s, t)
					: Catalogs.Value))
				.Subscribe(x => Catalogs.Value = x, CloseCancellation.Token);
		}
		public void OK()
		{
			if (!IsValid(Line.Value))
				return;
			WasCancelled = false;
			TryClose();
		}

	}
}
