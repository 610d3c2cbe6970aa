/*
 * Edits one minimum-stock rule through three selectors. Their subscriptions copy each choice
 * straight into the rule, and Load sets their starting values from it. OK looks up the product's
 * catalog, validates the rule, rejects a duplicate, then saves and closes. Callers read
 * WasCancelled to learn whether anything was saved.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// Adds or edits one minimum-stock rule: address, product, optional producer and the two
	/// levels. The rule is checked by its own validation and must not repeat another visible rule
	/// of the same address, product and producer.
	/// </summary>
	public class AddMinimumResidue : SlimScreen, ICancelable
	{
		public AddMinimumResidue(MinimumResidue item)
		{
			DisplayName = item.Id == Guid.Empty
				? "Добавление неснижаемого остатка"
				: "Редактирование неснижаемого остатка";
			// This stays true unless OK saves, so closing the window any other way counts as a
			// cancel.
			WasCancelled = true;
			Item.Value = item;

			// Clearing the address choice keeps the rule's previous address.
			ItemAddress.Current.Where(x => x != null).Subscribe(x => Item.Value.Address = x);
			ItemProduct.Current.Subscribe(x => Item.Value.Product = x);
			ItemProducer.Current.Subscribe(x => Item.Value.Producer = x);
			// Each product choice is also passed to the producer search.
			ItemProduct.Current.Subscribe(ItemProducer.Product);
		}

		public SelectModel<Address> ItemAddress { get; } = new SelectModel<Address>();
		public ProductSearch ItemProduct { get; } = new ProductSearch();
		public ProducerSearch ItemProducer { get; } = new ProducerSearch();
		public NotifyValue<MinimumResidue> Item { get; set; }
		public bool WasCancelled { get; private set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();
			ItemProduct.Initialize(this);
			ItemProducer.Initialize(this);
		}

		public override Task Load()
		{
			ItemAddress.Items.Reset(Addresses);
			// The rule's own address is used when it is in the list, otherwise the first one. With
			// no addresses the choice is null, and the filter above leaves the rule's address as
			// it was.
			ItemAddress.Current.Value = Addresses.FirstOrDefault(x => x.Id == Item.Value.Address?.Id) ?? Addresses.FirstOrDefault();
			ItemProduct.Current.Value = Item.Value.Product;
			ItemProducer.Current.Value = Item.Value.Producer;
			return Task.CompletedTask;
		}

		public async Task OK()
		{
			var item = Item.Value;
			if (item.Product != null) {
				var productId = item.Product.GuidId;
				// The catalog is read before IsValid so the check sees it. A product that is not
				// found gives null.
				item.CatalogId = await Query(s => s.Query<Product>()
					.Where(x => x.GuidId == productId)
					.Select(x => (Guid?)x.Catalog.GuidId)
					.FirstOrDefault());
			}
			if (!IsValid(item))
				return;

			var addressId = item.Address?.Id;
			var producerId = item.Producer?.Id;
			var productGuid = item.Product.GuidId;
			var id = item.Id;
			// Hidden rules and the rule itself do not count. A rule without a producer clashes
			// only with other rules without one; a rule with a producer clashes only with rules of
			// the same producer.
			var duplicate = await Query(s => s.Query<MinimumResidue>()
				.Any(x => !x.Hidden && x.Id != id && x.Address.Id == addressId
					&& x.Product.GuidId == productGuid
					&& (producerId == null ? x.Producer == null : x.Producer.Id == producerId)));
			if (duplicate) {
				Manager.Warning("Неснижаемый остаток для этого товара и адреса уже задан.");
				return;
			}

			// If the save throws, WasCancelled stays true and the dialog stays open.
			await Session(s => item.Save(s));
			WasCancelled = false;
			TryClose();
		}
	}
}
