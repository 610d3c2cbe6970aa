/*
 * Dialog for recording a product inquiry at the current address. Typing in the product box runs a
 * throttled query, and the newest result replaces the list. OK builds an inquiry from the selected
 * product, or from the raw text when none is selected, and inserts it while the busy counter is
 * raised.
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
using Dapper;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class AddProductInquiry : SlimScreenWithAddress, ICancelable
	{
		public AddProductInquiry()
		{
			DisplayName = "Добавление запроса товаров";
			WasCancelled = true;
		}

		public bool WasCancelled { get; private set; }

		public NotifyValue<List<Product>> Products { get; set; }
		public NotifyValue<Product> CurrentProduct { get; set; }
		public NotifyValue<string> ProductTerm { get; set; }
		public NotifyValue<bool> IsProductOpen { get; set; }
		public NotifyValue<string> Comment { get; set; }
		
		protected override void OnInitialize()
		{
			base.OnInitialize();

			ProductTerm
				.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.Select(t => RxQuery(s => {
						// Reuses the current list when the term equals the selected product's
						// name, so picking an item does not trigger another query.
						if (CurrentProduct.Value?.Name == t) {
							return Products.Value;
						}
						t = t?.Trim();
						// Merges up to 500 visible products with up to 500 distinct names from
						// inquiries of the last month that are not linked to a product. Spaces in
						// the term become wildcards, so "aspirin 500" matches "%aspirin%500%".
						// Inquiry rows get Id 0, and their max Id is used as GuidId.
						var result = s.Connection.Query<Product>(@"
select p.* from (select p.Id, p.GuidId, p.CatalogId, p.CatalogGuidId, p.Hidden, p.Name, p.Custom
from Products p
where p.name like @term
and p.Hidden = 0
limit 500) p
union all
select p.* from (select  0 as Id, max(Id) as GuidId, null as CatalogId, null CatalogGuidId, 0 as Hidden, p.Name, 0 as Custom
from  ProductInquiries p
where p.productguidid is null
and p.date >=  @date
and p.name like @term
group by p.name
limit 500) p",
								new { term = $"%{t?.Replace(" ", "%")}%", date = DateTime.Today.AddMonths(-1) })
							.ToList();
						return result.OrderBy(x => x.Name).ToList();
					}))
				.Switch()
				.Subscribe(Products, CloseCancellation.Token);
		}

		public async Task OK()
		{
			// Requires either typed text or a selected product.
			if (string.IsNullOrEmpty(ProductTerm) && !CurrentProduct.HasValue) {
				return;
			}

			var inquiry = new ProductInquiry(App, Login, Address,
				CurrentProduct.HasValue ? CurrentProduct.Value.Name : ProductTerm,
				Comment, CurrentProduct.Value?.GuidId);

			IsAsyncOperationInProgress.Level++;
			try {
				await Execute(s => { s.Insert(inquiry); });
			} catch (System.AggregateException e) {
				// Shows the translated exception text, falling back to a generic message when no
				// translation is returned.
				Manager.Error(ErrorHelper.TranslateException(e) ?? "Не удалось добавить запрос товаров");
			} finally {
				IsAsyncOperationInProgress.Level--;
			}
			WasCancelled = false;
			TryClose();
		}
	}
}
