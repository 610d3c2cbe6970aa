/*
 * Shows the visible fixed product prices, filtered by a product-name search, and lets a login with
 * reference-book write permission add, edit and delete them. Loading merges database-change
 * signals with search edits, throttles them, and runs LoadItems in a stateless session into Items.
 * Add picks a product and then asks for a cost through AskCost, while Edit asks for a new cost for
 * the selected item. Both write through Save, which validates, saves and announces the FixCost
 * change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// Fixed retail prices of products: a product picked from the catalogue gets a price that pricing keeps.
	/// </summary>
	public class FixCosts : SlimScreen
	{
		// The price asked for in the add and edit dialogs.
		[System.ComponentModel.Description("Фиксированная цена")]
		public class CostInput
		{
			[Display(Name = "Цена", Order = 0)]
			public decimal Cost { get; set; }
		}

		public FixCosts()
		{
			DisplayName = "Фиксированные цены";
		}

		public NotifyValue<List<FixCost>> Items { get; set; }
		public NotifyValue<FixCost> CurrentItem { get; set; }
		public NotifyValue<string> SearchText { get; set; }
		public NotifyValue<bool> CanAdd { get; set; }
		public NotifyValue<bool> CanDelete { get; set; }
		public NotifyValue<bool> CanEdit { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();
			TrackDb(typeof(FixCost));
			// Fast typing collapses into one query after the throttle, and the subscription ends
			// when CloseCancellation fires.
			DbReloadToken.Merge(SearchText.Changed())
				.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.SelectMany(_ => RxQuery(LoadItems))
				.Subscribe(Items, CloseCancellation.Token);

			// The permission is read once here, and the selection then drives CanEdit and
			// CanDelete.
			var canWrite = Login.HasWritePermission(PermissionItem.ReferenceBook);
			CanAdd.Value = canWrite;
			CurrentItem.Subscribe(x => {
				CanDelete.Value = x != null && canWrite;
				CanEdit.Value = x != null && canWrite;
			});
		}

		public List<FixCost> LoadItems(IStatelessSession s)
		{
			// A null or empty term skips the name filter; otherwise any product name containing
			// the term matches.
			var term = SearchText.Value;
			var items = s.Query<FixCost>()
				.Fetch(x => x.Address)
				.Fetch(x => x.Product)
				.Fetch(x => x.Producer)
				.Where(x => !x.Hidden && (string.IsNullOrEmpty(term) || x.Product.Name.Contains(term)))
				.OrderBy(x => x.Product.Name)
				.ToList();
			Priority.CalculatePriority(s, items);
			return items;
		}

		public async Task Add()
		{
			// With no address there is nowhere to store the price, so Add does nothing; otherwise
			// the price goes to the first address.
			if (!CanAdd || Addresses.Length == 0)
				return;
			var chooser = new ProductChooser();
			await ExecuteAsync(new DialogResult(chooser, false, true) { WidthFactor = 0.9 });
			if (chooser.WasCancelled || chooser.CurrentProduct.Value == null)
				return;
			var input = new CostInput();
			if (!await AskCost(input))
				return;
			var item = new FixCost(Addresses[0], chooser.CurrentProduct.Value, cost: input.Cost);
			await Save(item);
		}

		public async Task Edit()
		{
			if (!CanEdit)
				return;
			var item = CurrentItem.Value;
			var input = new CostInput { Cost = item.Cost };
			if (!await AskCost(input))
				return;
			item.Cost = input.Cost;
			await Save(item);
		}

		public Task EnterItem() => Edit();

		private async Task<bool> AskCost(CostInput input)
		{
			var dialog = new SimpleSettings(input);
			await ExecuteAsync(new DialogResult(dialog));
			return !dialog.WasCancelled;
		}

		private async Task Save(FixCost item)
		{
			if (!item.IsValid) {
				// The indexer's product error is shown if there is one; otherwise the invalid part
				// is the cost.
				Manager.Warning(item[nameof(FixCost.Product)] ?? "Фиксированная цена должна быть больше 0,1");
				return;
			}
			await Session(s => item.Save(s));
			NotifyDbChanged(typeof(FixCost));
		}

		public async Task Delete()
		{
			// CanDelete is true only with a selected item, so CurrentItem.Value is set here.
			if (!CanDelete || !Confirm($"Удалить фиксированную цену товара '{CurrentItem.Value.Product?.Name}'?"))
				return;
			var item = CurrentItem.Value;
			await Session(s => item.Delete(s));
			NotifyDbChanged(typeof(FixCost));
		}
	}
}
