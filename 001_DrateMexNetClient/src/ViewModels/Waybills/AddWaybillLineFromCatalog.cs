/*
 * A dialog for picking a catalog product and producer and entering prices, quantity and packing
 * for a new waybill line. Two throttled search pipelines keep the product and producer lists in
 * step with the typed terms; selecting an entry sets its term to its name, and a matching name
 * keeps the current list. OK optionally runs CheckVitallyImportant first, so its warning can reach
 * GetValidationError. The dialog closes with WasCancelled false only when every check passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using Caliburn.Micro;
using Common.Tools;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Waybills
{
	public class AddWaybillLineFromCatalog : SlimScreen, ICancelable
	{
		public Guid? InitProductId;
		public uint? InitProducerId;
		public bool CheckVitallyImportantRequired;
		public bool RetailCostRequired;

		public AddWaybillLineFromCatalog(bool unpackVisible = false)
		{
			DisplayName = "Добавление из каталога";
			// Stays true unless OK passes every check, so closing the window any other way counts
			// as a cancel.
			WasCancelled = true;

			RealProducers.Value = false;
			Unpacked.Value = false;

			CurrentProduct.Subscribe(x => {
				var vitallyImportant = x?.Catalog.VitallyImportant == true;
				ProducerCostVisible.Value = vitallyImportant;
				// Vitally important products default to a 10 VAT rate and show the producer cost
				// field; any other product, or no product, defaults to 20.
				Nds.Value = vitallyImportant ? 10 : 20;
			});

			ProductTerm
				.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.SelectMany(t => RxQuery(s => {
					// When the term equals the selected product's name, the current list is
					// returned instead of a new search, so choosing a product doesn't reload the
					// list under it.
					if (CurrentProduct.Value != null && CurrentProduct.Value.Name == t)
						return Products.Value;
					return Product.Search(s, t);
				}))
				.Subscribe(Products, CloseCancellation.Token);

			ProducerTerm
				.Cast<object>()
				.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.Merge(RealProducers.Changed())
				.Merge(CurrentProduct.Where(_ => RealProducers))
				.SelectMany(_ => RxQuery(s => {
					var realProducer = ProducerTerm.Value;
					if (CurrentProducer.Value != null && CurrentProducer.Value.Name == realProducer) {
						return Producers.Value;
					}
					// A typed term that no longer matches the selected producer drops that
					// selection before searching.
					CurrentProducer.Value = null;
					// With RealProducers on, the search is narrowed to producers of the current
					// product; otherwise the product is ignored.
					return Producer.Search(s, realProducer, RealProducers.Value ? CurrentProduct.Value : null);
				}))
				.Subscribe(Producers, CloseCancellation.Token);

			UnpackedVisible.Value = unpackVisible;
			Unpacked.Subscribe(x => {
				PanelMultiplicityVisible.Value = x;
			});
		}

		public AddWaybillLineFromCatalog(Guid productId, uint producerId)
			: this()
		{
			InitProductId = productId;
			InitProducerId = producerId;

			Quantity.Value = 1;
			Multiplicity.Value = 1;
			UnpackedVisible.Value = true;
		}

		public bool WasCancelled { get; private set; }
		public NotifyValue<List<Product>> Products { get; set; }
		public NotifyValue<Product> CurrentProduct { get; set; }
		public NotifyValue<string> ProductTerm { get; set; }
		public NotifyValue<bool> PanelMultiplicityVisible { get; set; }
		public NotifyValue<bool> Unpacked { get; set; }
		public NotifyValue<bool> UnpackedVisible { get; set; }
		public NotifyValue<List<Producer>> Producers { get; set; }
		public NotifyValue<Producer> CurrentProducer { get; set; }
		public NotifyValue<string> ProducerTerm { get; set; }
		public NotifyValue<bool> RealProducers { get; set; }
		public NotifyValue<decimal?> SupplierCost { get; set; }
		public NotifyValue<int> Nds { get; set; }
		public NotifyValue<decimal?> ProducerCostWithoutNds { get; set; }
		public NotifyValue<int> Quantity { get; set; }
		public NotifyValue<int> Multiplicity { get; set; }
		public NotifyValue<decimal?> RetailCost { get; set; }
		public NotifyValue<bool> ProducerCostVisible { get; set; }
		public NotifyValue<string> WarningVitallyImportant { get; set; }
		public virtual KatMarking KatMarking { get; set; }

		public NotifyValue<int> KatMark { get; set; }

		public override async Task Load()
		{
			// Sets each term to the loaded name, so the search pipelines see a matching name and
			// keep the list instead of clearing the selection.
			if (InitProductId != null) {
				CurrentProduct.Value = await Query(s => s.Query<Product>().Fetch(x => x.Catalog)
					.FirstOrDefault(x => x.GuidId == InitProductId));
				ProductTerm.Value = CurrentProduct.Value?.Name;
			}

			if (InitProducerId != null) {
				CurrentProducer.Value = await Query(s => s.Get<Producer>(InitProducerId.Value));
				ProducerTerm.Value = CurrentProducer.Value?.Name;
			}
		}

		public async Task CheckVitallyImportant()
		{
			var product = CurrentProduct.Value;
			// Only vitally important products are checked; for others any earlier warning is left
			// as it is.
			if (product?.Catalog?.VitallyImportant != true)
				return;
			var producer = CurrentProducer.Value;
			var max = await Query(s => {
				var query = s.Query<Stock>().Where(x => x.ProductGuidId == product.GuidId);
				if (producer != null) {
					query = query.Where(x => x.ProducerId == producer.Id);
				}
				// Highest retail cost on stock for this product, limited to the chosen producer
				// when one is set.
				return query.Max(x => x.RetailCost);
			});
			// Example: stock maximum 100.00 and RetailCost 120 gives the warning; RetailCost 90,
			// or no RetailCost, clears it.
			if (max != null && max < RetailCost.Value) {
				WarningVitallyImportant.Value = $"Превышена максимальная розничная цена {max:0.00}, " +
					$"зафиксированная ранее на остатке по товару '{product.Name}'" +
					$"{(producer != null ? $" '{producer.Name}'" : "")}. " +
					"Для того, чтобы избежать превышения укажите цену меньше!";
			}
			else {
				WarningVitallyImportant.Value = null;
			}
		}

		public async Task OK()
		{
			if (CheckVitallyImportantRequired)
				await CheckVitallyImportant();

			var error = GetValidationError();
			if (!string.IsNullOrEmpty(error)) {
				Manager.Warning(error);
				return;
			}
			// Unpacking a vitally important product is forbidden: the dialog stays open.
			if (Unpacked.Value && CurrentProduct.Value.Catalog.VitallyImportant) {
				Manager.Warning("Распаковка ЖНВЛС товаров запрещена");
				return;
			}

			WasCancelled = false;
			TryClose();
		}

		public IEnumerable<IResult> CreateCatalog()
		{
			var dialog = new CreateCatalog();
			// Caliburn coroutine: execution resumes here after the catalog dialog closes, and its
			// product is adopted only if it wasn't cancelled.
			yield return new DialogResult(dialog, false);

			if (!dialog.WasCancelled) {
				CurrentProduct.Value = dialog.CurrentProduct.Value;
				ProductTerm.Value = dialog.CurrentProduct.Value.Name;
			}
		}

		/// <summary>
		/// Checks run in order and the first failure's message is returned; null means the input is
		/// valid.
		/// </summary>
		public string GetValidationError()
		{
			if (CurrentProduct.Value == null)
				return "Не задан товар";

			if (Quantity.Value <= 0)
				return "Некорректное значение поле 'Количество'";

			// Example: unpacked with Quantity 5 and Multiplicity 4 fails, because more is taken
			// than one pack holds.
			if (Unpacked.Value && Quantity.Value > Multiplicity.Value)
				return "'Количество' больше значения 'Количества в упаковке'";

			if (Unpacked.Value && Multiplicity.Value == 1)
				return "Количество в упаковке должно быть больше 1";

			if (Multiplicity.Value > 1000 && Unpacked.Value) {
				return "Недопустимая операция, количество в упаковке не может превышать 1000";
			}

			// At least one of retail cost and supplier cost must be non-zero; a null counts as
			// zero.
			if (RetailCost.Value.GetValueOrDefault() == 0) {
				if (SupplierCost.Value.GetValueOrDefault() == 0) {
					return "Должно быть заполнено 'Цена поставщика с НДС' или 'Розничная цена'";
				}
			}

			if (RetailCostRequired) {
				if (RetailCost.Value.GetValueOrDefault() == 0)
					return "Розничная цена должна быть заполнена";
			}

			if (RetailCost.Value < 0)
				return "Некорректное значение поля 'Розничная цена'";

			if (SupplierCost.Value < 0)
				return "Некорректное значение поля 'Цена поставщика с НДС'";

			if (CurrentProduct.Value.Catalog.VitallyImportant) {
				if (ProducerCostWithoutNds.Value.GetValueOrDefault() == 0) {
					return "Поле 'Цена производителя без НДС' должно быть заполнено";
				}
			}

			if (CurrentProduct.Value.Catalog.VitallyImportant) {
				if (ProducerCostWithoutNds.Value < 0)
					return "Некорректное значение поля 'Цена производителя без НДС'";
			}

			// The allowed rates come from Stock.ValidTaxes and are listed in the message, joined
			// by commas.
			if (!Stock.ValidTaxes.Contains(Nds.Value))
				return "Некорректная ставка НДС, разрешенные значения - "
					+ Stock.ValidTaxes.Implode(", ");

			// A warning left by CheckVitallyImportant blocks saving the same way as a validation
			// error.
			if (WarningVitallyImportant.HasValue)
				return WarningVitallyImportant.Value;
			return null;
		}
	}
}
