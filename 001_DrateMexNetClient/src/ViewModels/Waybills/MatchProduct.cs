/*
 * A dialog that links a waybill line's product and producer text to reference Product and Producer
 * records. The constructor builds reactive pipelines: typed terms are throttled, run as queries
 * through RxQuery, and reduced by Switch to the newest result, which fills the Products and
 * Producers lists. The line's current reference product and producer are loaded at start; when the
 * line was already matched, their names are fed back into the search terms. OK checks that both
 * sides are chosen, may store a custom synonym, and is the only path that clears WasCancelled
 * before closing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using NHibernate;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Waybills
{
	public class MatchProduct : SlimScreen, ICancelable
	{
		WaybillLine line;

		public NotifyValue<bool> RealProducers { get; set; }

		public MatchProduct(WaybillLine line)
		{
			this.line = line;
			// Starts as cancelled so that closing the dialog any way other than a successful OK
			// reports cancellation to the caller.
			WasCancelled = true;

			DisplayName = "Сопоставление товара";
			RealProducers.Value = false;
			Product = line.Product;
			Producer = line.Producer;
			RxQuery(line.GetProduct).Subscribe(CurrentRefProduct);
			RxQuery(line.GetProducer).Subscribe(CurrentRefProducer);
			// A query starts only after input pauses for TextInputLoadTimeout. If the term equals
			// the selected product's name, the current list is returned instead of searching
			// again. Switch discards results of superseded queries.
			var searchTerm = Term.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.Select(t => RxQuery(s => CurrentProduct.Value != null && CurrentProduct.Value.Name == t
					? Products.Value
					: DrateMex.Net.Client.Models.Product.Search(s, t)))
				.Switch();
			searchTerm.Subscribe(Products);
			//последовательно выбираем производителей
			//1 любой текст из интерфейса
			//2 смена флага RealProducers, ищем производителей выбранного продукта
			//3 выбран продукт ищем производителей выбректеннго продукта
			var producerTerm = TermProducer.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.Cast<object>()
				.Merge(RealProducers.Changed().Cast<object>())
				.Merge(CurrentProduct.Where(_ => RealProducers).Cast<object>())
				.Select(_ => RxQuery(s => {
					// Reads TermProducer.Value rather than the emitted item, because the three
					// merged sources emit unrelated values (text, a flag, a product).
					var text = TermProducer.Value;
					if (CurrentProducer.Value != null && CurrentProducer.Value.Name == text) {
						return Producers.Value;
					}
					// Falls back to the line's reference product when nothing is selected. The
					// product filter is applied only while RealProducers is true; otherwise all
					// producers matching the text are searched.
					var product = CurrentProduct.Value ?? CurrentRefProduct.Value;
					return DrateMex.Net.Client.Models.Producer.Search(s, text, RealProducers.Value ? product : null);
				}))
				.Switch();
			producerTerm.Subscribe(Producers);
			// True when no reference product was found or the line was already matched; for
			// example, a found reference with WasMatchProduct false yields false.
			CurrentRefProduct.Select(product => product == null || line.WasMatchProduct).Subscribe(CanMatchProduct);
			CurrentRefProducer.Select(producer => producer == null || line.WasMatchProducer).Subscribe(CanMatchProducer);
			// Writing the name into Term also triggers the throttled product search above.
			CurrentRefProduct.Where(product => product != null && line.WasMatchProduct).Select(product => product.Name).Subscribe(Term);
			CurrentRefProducer.Where(producer => producer != null && line.WasMatchProducer).Select(producer => producer.Name).Subscribe(TermProducer);
		}

		public bool WasCancelled { get; set; }

		public string Product { get; set; }
		public NotifyValue<Product> CurrentRefProduct { get; set; }
		public NotifyValue<List<Product>> Products { get; set; }
		public NotifyValue<Product> CurrentProduct { get; set; }
		public NotifyValue<string> Term { get; set; }
		public NotifyValue<bool> CanMatchProduct { get; set; }

		public string Producer { get; set; }
		public NotifyValue<Producer> CurrentRefProducer { get; set; }
		public NotifyValue<List<Producer>> Producers { get; set; }
		public NotifyValue<Producer> CurrentProducer { get; set; }
		public NotifyValue<string> TermProducer { get; set; }
		public NotifyValue<bool> CanMatchProducer { get; set; }

		public async Task OK()
		{
			var errors = new List<string>();
			// Either the reference record or an explicit selection satisfies each check; all
			// errors are shown together before returning.
			if (CurrentRefProduct.Value == null && CurrentProduct.Value == null) {
				errors.Add("Вы должны выбрать продукт для сопоставления");
			}

			if (CurrentRefProducer.Value == null && CurrentProducer.Value == null) {
				errors.Add("Вы должны выбрать производителя для сопоставления");
			}

			if (errors.Count > 0) {
				foreach (var error in errors)
					Manager.Error(error);
				return;
			}

			// A synonym is created only when matching is allowed, a product is selected, and its
			// GuidId differs from the line's; re-selecting the already linked product writes
			// nothing.
			if (CanMatchProduct && CurrentProduct.Value != null
				&& line.ProductGuidId != CurrentProduct.Value.GuidId) {
				await using (var s = await OpenSessionAsync()) {
					await CustomSynonym.Create(s, line.Product, CurrentProduct.Value);
					await s.Commit();
				}
			}

			WasCancelled = false;
			TryClose();
		}
	}
}
