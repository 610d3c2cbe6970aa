/*
 * Dialog that inserts the supplied catalog list when OK is invoked and then closes; WasCancelled
 * starts true and is cleared only after the insert has been awaited, so callers can tell whether
 * an item was saved.
 */
using System;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using Dapper;
using NHibernate;
using NHibernate.Linq;


namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class AddCatalogList : SlimScreen, ICancelable
	{
		public AddCatalogList(CatalogList item)
		{
			DisplayName = "Добавление списка товаров";
			WasCancelled = true;
			Item = item;
		}

		public bool WasCancelled { get; private set; }

		public CatalogList Item { get; set; }

		public async Task OK()
		{
			await Execute(s => s.Insert(Item));
			WasCancelled = false;
			TryClose();
		}
	}
}
