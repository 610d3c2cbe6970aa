/*
 * Dialog view model that edits a discount bonus: a product bought in some quantity, a bonus
 * product granted in some quantity, an optional producer for each, and either a fixed price or a
 * percent discount. The constructor sets up four throttled search pipelines that turn typed terms
 * into lists of matching products and producers. Load copies the DiscountBonus held in Doc into
 * the editable NotifyValue fields and re-reads the linked entities from the database. OK checks
 * them through GetValidationError, writes them back into the same Doc object and closes.
 * WasCancelled stays true unless OK succeeds, so a caller can tell whether Doc was changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using NHibernate.Linq;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	public class EditDiscountBonus : SlimScreen, ICancelable
	{
		public EditDiscountBonus()
		{
			DisplayName = "Создание бонуса";
			// WasCancelled starts true, so closing the dialog any way other than a successful OK
			// counts as a cancel.
			WasCancelled = true;
			// Throttle passes a term on only after it has stayed unchanged for
			// TextInputLoadTimeout, so typing runs one search rather than one per keystroke. The
			// results flow into Products until CloseCancellation is cancelled.
			ProductTerm
				.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.SelectMany(t => RxQuery(s => {
					// When the term equals the selected product's name, as it does right after
					// Load sets ProductTerm, the current list is kept and no new search runs.
					return CurrentProduct.Value != null && CurrentProduct.Value.Name == t
						? Products.Value
						: Product.Search(s, t);
				}))
				.Subscribe(Products, CloseCancellation.Token);
			BonusProductTerm
				.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.SelectMany(t => RxQuery(s => {
					return CurrentBonusProduct.Value != null && CurrentBonusProduct.Value.Name == t
						? BonusProducts.Value
						: Product.Search(s, t);
				}))
				.Subscribe(BonusProducts, CloseCancellation.Token);
			ProducerTerm
				.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.SelectMany(_ => RxQuery(s => {
					// The term is read when the query runs, not taken from the throttled value.
					var term = ProducerTerm.Value;
					if (CurrentProducer.Value != null && CurrentProducer.Value.Name == term)
						return Producers.Value;
					// Text that no longer matches the selected producer drops that selection, so
					// OK stores no producer unless one is picked again. The product pipelines keep
					// their selection instead.
					CurrentProducer.Value = null;
					return Producer.Search(s, term);
				}))
				.Subscribe(Producers, CloseCancellation.Token);
			BonusProducerTerm
				.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.SelectMany(_ => RxQuery(s => {
					var term = BonusProducerTerm.Value;
					if (CurrentBonusProducer.Value != null && CurrentBonusProducer.Value.Name == term)
						return BonusProducers.Value;
					CurrentBonusProducer.Value = null;
					return Producer.Search(s, term);
				}))
				.Subscribe(BonusProducers, CloseCancellation.Token);
		}

		/// <summary>
		/// Chains to the parameterless constructor so the search pipelines exist. isCreate only
		/// sets IsCreate and chooses between the two titles.
		/// </summary>
		public EditDiscountBonus(DiscountBonus bonus, bool isCreate = false)
			: this()
		{
			Doc.Value = bonus;
			IsCreate.Value = isCreate;
			DisplayName = isCreate ? "Добавление бонуса" : "Редактирование бонуса";
		}

		public bool WasCancelled { get; private set; }
		public NotifyValue<bool> IsCreate { get; set; }
		public NotifyValue<DiscountBonus> Doc { get; set; }

		public NotifyValue<List<Product>> Products { get; set; }
		public NotifyValue<Product> CurrentProduct { get; set; }
		public NotifyValue<string> ProductTerm { get; set; }

		public NotifyValue<List<Product>> BonusProducts { get; set; }
		public NotifyValue<Product> CurrentBonusProduct { get; set; }
		public NotifyValue<string> BonusProductTerm { get; set; }

		public NotifyValue<List<Producer>> Producers { get; set; }
		public NotifyValue<Producer> CurrentProducer { get; set; }
		public NotifyValue<string> ProducerTerm { get; set; }

		public NotifyValue<List<Producer>> BonusProducers { get; set; }
		public NotifyValue<Producer> CurrentBonusProducer { get; set; }
		public NotifyValue<string> BonusProducerTerm { get; set; }

		public NotifyValue<uint> Quantity { get; set; }
		public NotifyValue<uint> BonusQuantity { get; set; }
		public NotifyValue<uint?> DiscountPercent { get; set; }
		public NotifyValue<decimal?> FixCost { get; set; }
		public NotifyValue<bool> IsFixCost { get; set; }
		public NotifyValue<bool> IsPercentDiscount { get; set; }

		public override async Task Load()
		{
			// With no document given, as with the parameterless constructor, a new bonus starting
			// with FixCost 0 is edited.
			if (!Doc.HasValue) {
				Doc.Value = new DiscountBonus {
					FixCost = 0.0m
				};
			}

			// Each linked entity is fetched again by its GuidId or Id, so the Current values are
			// instances returned by this screen's own queries. If no row matches, the value is
			// null.
			CurrentProduct.Value = Doc.Value.Product == null
				? null
				: await Session(s => s.Query<Product>().FirstOrDefault(x => x.GuidId == Doc.Value.Product.GuidId));
			// The term is set after the selection, so the throttled search sees a matching name
			// and keeps the list instead of searching.
			ProductTerm.Value = CurrentProduct.Value?.Name;
			CurrentBonusProduct.Value = Doc.Value.BonusProduct == null
				? null
				: await Session(s => s.Query<Product>().FirstOrDefault(x => x.GuidId == Doc.Value.BonusProduct.GuidId));
			BonusProductTerm.Value = CurrentBonusProduct.Value?.Name;
			CurrentProducer.Value = Doc.Value.Producer == null
				? null
				: await Session(s => s.Query<Producer>().FirstOrDefault(x => x.Id == Doc.Value.Producer.Id));
			ProducerTerm.Value = CurrentProducer.Value?.Name;
			CurrentBonusProducer.Value = Doc.Value.BonusProducer == null
				? null
				: await Session(s => s.Query<Producer>().FirstOrDefault(x => x.Id == Doc.Value.BonusProducer.Id));
			BonusProducerTerm.Value = CurrentBonusProducer.Value?.Name;

			Quantity.Value = Doc.Value.Quantity;
			BonusQuantity.Value = Doc.Value.BonusQuantity;
			FixCost.Value = Doc.Value.FixCost;
			DiscountPercent.Value = Doc.Value.DiscountPercent;
			IsFixCost.Value = Doc.Value.IsFixCost;
			IsPercentDiscount.Value = Doc.Value.IsPercentDiscount;
		}

		public void OK()
		{
			var error = GetValidationError();
			if (!String.IsNullOrEmpty(error)) {
				Manager.Warning(error);
				return;
			}

			Doc.Value.Product = CurrentProduct.Value;
			Doc.Value.BonusProduct = CurrentBonusProduct.Value;
			Doc.Value.Producer = CurrentProducer.Value;
			Doc.Value.BonusProducer = CurrentBonusProducer.Value;

			Doc.Value.Quantity = Quantity.Value;
			Doc.Value.BonusQuantity = BonusQuantity.Value;
			// IsFixCost alone decides which price field is kept, and the other is set to null. For
			// example, IsFixCost true with FixCost 150 stores FixCost 150 and DiscountPercent
			// null.
			if (IsFixCost.Value) {
				Doc.Value.FixCost = FixCost.Value;
				Doc.Value.DiscountPercent = null;
			}
			else {
				Doc.Value.DiscountPercent = DiscountPercent.Value;
				Doc.Value.FixCost = null;
			}
			WasCancelled = false;
			TryClose();
		}

		/// <summary>
		/// Runs the checks in this order and returns the message of the first one that fails, or
		/// null when all pass. Both quantities must be between 1 and 99, so 0 or 100 fails.
		/// </summary>
		public string GetValidationError()
		{
			if (CurrentProduct.Value == null) {
				return "Не задан товар";
			}

			if (Quantity.Value == 0 || Quantity.Value > 99) {
				return "Некорректное значение поле 'Количество'";
			}

			if (BonusQuantity.Value == 0 || BonusQuantity.Value > 99) {
				return "Указано некорректное количество бонусного товара";
			}

			if (CurrentBonusProduct.Value == null) {
				return "Не задан бонусный товар";
			}

			// The percent must be set and within 1 to 100 only when IsPercentDiscount is on. A
			// fixed price only has to be present when IsFixCost is on, with no range check.
			if (IsPercentDiscount && (DiscountPercent.Value == null || DiscountPercent.Value <= 0 || DiscountPercent.Value > 100)) {
				return "Некорректное значение скидки";
			}

			if (IsFixCost && FixCost.Value == null) {
				return "Некорректное значение фиксированной цены";
			}

			return null;
		}
	}
}
