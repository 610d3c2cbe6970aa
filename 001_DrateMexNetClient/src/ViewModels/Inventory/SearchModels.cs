/*
 * Reactive models back the search-as-you-type pickers and plain selection lists. SearchModel holds
 * the result list, the current selection and the typed term. ProductSearch and ProducerSearch
 * start working only after Initialize is called with a screen. After that, term changes are
 * throttled on the UI scheduler, queried through the screen, and replace Items. Subscriptions end
 * when the screen's close cancellation token fires. SelectModel has no search.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Windows.Threading;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.Config.Caliburn;
using Caliburn.Micro;
using NHibernate;
using NHibernate.Linq;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class SearchModel<T> : BaseNotify
	{
		public ReactiveCollection<T> Items { get; } = new ReactiveCollection<T>();
		public NotifyValue<T> Current { get; } = new NotifyValue<T>();
		public NotifyValue<string> Term { get; } = new NotifyValue<string>();

		public SearchModel()
		{
			// A selection made while the list is empty is added to it, for example a value set in
			// Load before any search has run.
			Current.Where(x => x != null && Items.Count == 0).Subscribe(x => Items.Add(x));
		}
	}

	public class ProductSearch : SearchModel<Product>
	{
		public void Initialize(SlimScreen screen)
		{
			// When the term equals the current item's name, the existing list is reused instead of
			// running a new search.
			Term.Throttle(Consts.TextInputLoadTimeout, screen.UiScheduler)
				.SelectMany(t => screen.RxQuery(s => Current.Value != null && Current.Value.Name == t ? Items.ToList() : Product.Search(s, t)))
				.Subscribe(x => Items.Reset(x), screen.CloseCancellation.Token);
		}
	}

	public class ProducerSearch : SearchModel<Producer>
	{
		public NotifyValue<bool> RealProducers { get; } = new NotifyValue<bool>(true);
		public NotifyValue<Product> Product { get; } = new NotifyValue<Product>();

		public void Initialize(SlimScreen screen)
		{
			// A change to the term, RealProducers or Product restarts the throttle. When
			// RealProducers is false, the search gets null instead of the product.
			Term.CombineLatest(RealProducers, Product, (term, real, product) => (term, real, product))
				.Throttle(Consts.TextInputLoadTimeout, screen.UiScheduler)
				.SelectMany(t => screen.RxQuery(s =>
					Current.Value != null && Current.Value.Name == t.term
						? Items.ToList()
						: Producer.Search(s, t.term, t.real ? t.product : null)))
				.Subscribe(x => Items.Reset(x), screen.CloseCancellation.Token);
		}
	}

	public class SelectModel<T> : BaseNotify
	{
		public ReactiveCollection<T> Items { get; } = new ReactiveCollection<T>();
		public NotifyValue<T> Current { get; } = new NotifyValue<T>();
	}
}
