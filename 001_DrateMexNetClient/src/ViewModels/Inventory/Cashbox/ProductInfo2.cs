using System;
using System.Linq;
using System.Reactive.Linq;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.ViewModels.Dialogs;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory.Cashbox
{
	/// <summary>
	/// Catalog card of the product under the cursor of a cash-desk list: follows the product id and shows its
	/// description on demand.
	/// </summary>
	public class ProductInfo2
	{
		private readonly WindowManager manager;

		public ProductInfo2(WindowManager manager, IObservable<Guid?> productGuidId)
		{
			this.manager = manager;
			productGuidId
				.DistinctUntilChanged()
				.Select(id => id == null || Env.Current == null
					? Observable.Return<Catalog>(null)
					: Env.Current.RxQuery(s => s.Query<Product>()
						.Where(x => x.GuidId == id.Value)
						.Select(x => x.Catalog)
						.Fetch(x => x.Name)
						.FirstOrDefault()))
				.Switch()
				.Subscribe(CurrentCatalog);
		}

		public NotifyValue<Catalog> CurrentCatalog { get; } = new NotifyValue<Catalog>();

		public void ShowDescription()
		{
			if (CurrentCatalog.Value?.Name?.DescriptionId == null)
				return;
			manager.ShowDialog(new DocModel<ProductDescription>(CurrentCatalog.Value.Name.DescriptionId.Value));
		}
	}
}
