/*
 * Loads one inventory line by its id for viewing and editing, and writes the edited values back.
 * Load fetches the line with its document and stock, then looks up the product, catalog, custom
 * barcode and, if set, the producer by the line's keys, and throws an end-user error when the line
 * is missing. It also sets the barcode-entry flag, which is true only for an opened document whose
 * line has no barcode yet. OK validates the line, saves its editable fields and closes the screen
 * as confirmed. BarcodeScanned writes a scanned code into the line only when that flag is set.
 */
using DrateMex.Net.Client.Controls.Behaviors;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using NHibernate;
using NHibernate.Linq;
using ReactiveUI;
using Common.Tools;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using System;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class EditInventory2Line : SlimScreen, ICancelable, IBarcodeAware
	{
		private Guid id;
		/// <summary>
		/// Set in Load and false until then, so scans arriving before Load are ignored.
		/// </summary>
		private bool canEditBarcode;

		public EditInventory2Line(Guid id)
		{
			this.id = id;
			// Starts as cancelled so that any way of closing except OK reports cancellation.
			WasCancelled = true;
			DisplayName = "Информация о товаре";
		}

		public bool WasCancelled { get; set; }

		public NotifyValue<Inventory2Line> Item { get; set; }
		public NotifyValue<Producer> Producer { get; set; }
		public NotifyValue<Product> Product { get; set; }
		public NotifyValue<Catalog> Catalog { get; set; }
		public NotifyValue<CustomBarcode> CustomBarcode { get; set; }
		public NotifyValue<bool> IsConfirmedEditBarcode { get; set; }

		public override async Task Load()
		{
			Item.Value = await Query(s => s.Query<Inventory2Line>()
				.Fetch(x => x.Doc)
				.Fetch(x => x.Stock)
				.FirstOrDefault(x => x.Id == id)
			);
			if (Item.Value == null) {
				throw new EndUserException("Строка инветаризации не найдена");
			}

			Product.Value = await Query(s => s.Query<Product>().FirstOrDefault(x => x.GuidId == Item.Value.ProductGuidId));
			Catalog.Value = await Query(s => s.Query<Catalog>()
				.Fetch(x => x.Category)
				.Fetch(x => x.Name)
				.ThenFetch(x => x.Mnn)
				.FirstOrDefault(x => x.GuidId == Item.Value.CatalogGuidId)
			);
			CustomBarcode.Value = await Query(s =>
				s.Query<CustomBarcode>().FirstOrDefault(x => x.CatalogGuidId == Item.Value.CatalogGuidId));
			if (Item.Value.ProducerId.HasValue){
				Producer.Value = await Query(s => s.Get<Producer>(Item.Value.ProducerId.Value));
			}
			// Example: an opened document with an empty barcode gives true, while a line that
			// already has a barcode gives false.
			canEditBarcode = Item.Value.Doc.Status == DocStatus.Opened
				&& String.IsNullOrEmpty(Item.Value.Barcode);
			// The confirmation prompt appears only when editing is possible, because && stops at a
			// false flag.
			IsConfirmedEditBarcode.Value = canEditBarcode
				&& Confirm("Добавить штрих код?");
		}

		public async Task OK()
		{
			Util.Validate(Item.Value);
			await Session(s => {
				// Edited values are copied field by field onto an entity loaded in this session.
				// Period gets Exp as dd.MM.yyyy text, or null when Exp is null.
				var line = s.Load<Inventory2Line>(id);
				line.Barcode = Item.Value.Barcode;
				line.ProducerCost = Item.Value.ProducerCost;
				line.SupplierCostWithoutNds = Item.Value.SupplierCostWithoutNds;
				line.NdsAmount = Item.Value.NdsAmount;
				line.SupplierCost = Item.Value.SupplierCost;
				line.Nds = Item.Value.Nds;
				line.RetailMarkup = Item.Value.RetailMarkup;
				line.RetailCost = Item.Value.RetailCost;
				line.Certificates = Item.Value.Certificates;
				line.CertificateIssuedAt = Item.Value.CertificateIssuedAt;
				line.CertificatesEndDate = Item.Value.CertificatesEndDate;
				line.SerialNumber = Item.Value.SerialNumber;
				line.Exp = Item.Value.Exp;
				line.Period = Item.Value.Exp?.ToString("dd.MM.yyyy");
				line.VitallyImportant = Item.Value.VitallyImportant;
				line.BillOfEntryNumber = Item.Value.BillOfEntryNumber;
				line.FactQuantity = Item.Value.FactQuantity;
			});
			// This runs only after the save completes, so a failed save leaves WasCancelled true.
			WasCancelled = false;
			TryClose();
		}

		public void BarcodeScanned(string barcode)
		{
			if (canEditBarcode) {
				Item.Value.Barcode = barcode;
			}
		}
	}
}
