/*
 * Creates or edits a Priority record by linking address, product and producer pickers to it. The
 * constructor subscribes each picker's Current value, so any selection is written into Item.Value
 * once that value exists. Each product change is also passed to the producer search. Load fills
 * the address list, then either fetches the priority or creates a new one, and finally sets the
 * pickers to match it. OK validates, saves in a session, marks the screen as not cancelled and
 * closes it. A scanned barcode selects the matching product.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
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
	public class EditPriority : SlimScreen, ICancelable, IBarcodeAware
	{
		private Guid id;
		/// <summary>
		/// This placeholder has Id 0 and stands for "no address". The address subscription turns it
		/// into a null Address on the priority.
		/// </summary>
		private Address EmptyAddress = new Address(0, "Все адреса");

		public SelectModel<Address> ItemAddress { get; } = new SelectModel<Address>();
		public ProductSearch ItemProduct { get; } = new ProductSearch();
		public ProducerSearch ItemProducer { get; } = new ProducerSearch();
		public NotifyValue<int> ItemValue { get; } = new NotifyValue<int>();

		public EditPriority(Guid id)
		{
			this.id = id;
			DisplayName = id == Guid.Empty
				? "Добавление приоритета"
				: "Редактирование приоритета";

			// Starts as true, so any close other than a successful OK reports cancellation.
			WasCancelled = true;
			ItemAddress.Current.Where(_ => Item.Value != null)
				.Subscribe(x => {
					// The placeholder's Id of 0 clears the address; only a positive id is stored.
					if (x.Id > 0)
						Item.Value.Address = x;
					else
						Item.Value.Address = null;
				});

			ItemProduct.Current.Where(_ => Item.Value != null)
				.Subscribe(x => Item.Value.Product = x);

			ItemProducer.Current.Where(_ => Item.Value != null)
				.Subscribe(x => Item.Value.Producer = x);

			// When RealProducers is true, the producer search filters by this product.
			ItemProduct.Current.Subscribe(ItemProducer.Product);
		}

		public bool WasCancelled { get; private set; }
		public NotifyValue<Priority> Item { get; set; }

		public override async Task Load()
		{
			ItemAddress.Items.Reset(new [] { EmptyAddress }.Concat(Addresses));

			// An empty id means a new priority. Otherwise product, producer and address are
			// fetched eagerly, and First throws if no row matches the id.
			if (id != Guid.Empty)
				Item.Value = await Query(s => s.Query<Priority>()
					.Fetch(x => x.Product)
					.Fetch(x => x.Producer)
					.Fetch(x => x.Address)
					.Where(x => x.Id == id)
					.ToList()
					.First());
			else
				Item.Value = new Priority();

			// Setting these values fires the constructor subscriptions, which write the same
			// values back into Item.Value.
			ItemAddress.Current.Value = Item.Value.Address ?? EmptyAddress;
			ItemProduct.Current.Value = Item.Value.Product;
			ItemProducer.Current.Value = Item.Value.Producer;
		}

		protected override void OnInitialize()
		{
			base.OnInitialize();
			ItemProduct.Initialize(this);
			ItemProducer.Initialize(this);
		}

		void IBarcodeAware.BarcodeScanned(string barcode) => BarcodeScanned(barcode).ProcessResult(null);

		public async Task BarcodeScanned(string barcode)
		{
			// The barcode is resolved through Stock and then by ProductGuidId. If no product has
			// that guid, the product picker is set to null.
			var stock = await Session(s => s.Query<Stock>().FirstOrDefault(x => x.Barcode == barcode));
			if (stock != null) {
				ItemProduct.Current.Value = await Session(s => s.Query<Product>().FirstOrDefault(x => x.GuidId == stock.ProductGuidId));
			}
			else {
				Manager.Error("По введенному штрих-коду товар не найден!");
			}
		}

		public async Task OK()
		{
			// An invalid item returns here, so the screen stays open and WasCancelled stays true.
			if (!IsValid(Item.Value))
				return;

			await Session(x => Item.Value.Save(x));

			WasCancelled = false;
			TryClose();
		}
	}
}
