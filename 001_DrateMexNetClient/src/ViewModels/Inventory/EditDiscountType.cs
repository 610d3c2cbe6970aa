/*
 * A view model for creating or editing a discount type. The two public constructors pick the mode,
 * with either a ready document or an id that Load fetches along with its ranges, schedules, lines,
 * bonuses and address. OnInitialize wires the editable collections and derived flags to Doc, so it
 * must run before items are added. Save applies the algorithm and address rules, drops the
 * collections that the chosen algorithm does not use, and writes the document. Add, EnterBonus and
 * Delete edit the bonus list or the product list, depending on the algorithm.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using Caliburn.Micro;
using NHibernate.Linq;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class EditDiscountType : SlimScreen
	{
		private EditDiscountType()
		{
			// Only Save clears this flag, so closing the screen any other way reports it as
			// cancelled.
			WasCancelled = true;
			Lines = new ReactiveCollection<ProductWithoutDiscount>();
			Ranges = new ReactiveCollection<DiscountRange>();
			Schedules = new ReactiveCollection<DiscountSchedule>();
			Bonuses = new ReactiveCollection<DiscountBonus>();
		}

		private Guid _id;

		public void EntityViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Runs whenever a subscribed range or schedule changes; the messages it returns are
			// ignored here and only Save acts on them.
			Doc.Value.ValidateRanges();
		}

		/// <summary>
		/// Create mode: the caller supplies the new document, so Load skips the database query.
		/// </summary>
		public EditDiscountType(DiscountType doc) : this()
		{
			Doc.Value = doc;
			DisplayName = "Создание скидки";
			IsCreate = true;
		}

		/// <summary>
		/// Edit mode: only the id is kept, and Load fetches the document.
		/// </summary>
		public EditDiscountType(Guid id) : this()
		{
			DisplayName = "Редактирование скидки";
			_id = id;
			IsCreate = false;
		}

		public NotifyValue<DiscountType> Doc { get; set; }
		public ReactiveCollection<ProductWithoutDiscount> Lines { get; set; }
		public ReactiveCollection<DiscountBonus> Bonuses { get; set; }
		public NotifyValue<ProductWithoutDiscount> CurrentLine { get; set; }
		public NotifyValue<DiscountBonus> CurrentBonus { get; set; }
		public ReactiveCollection<DiscountRange> Ranges { get; set; }
		public ReactiveCollection<DiscountSchedule> Schedules { get; set; }
		public NotifyValue<List<Address>> Addresses2 { get; set; }
		public bool WasCancelled { get; private set; }
		public NotifyValue<bool> IsCumulative { get; set; }
		public NotifyValue<bool> IsNotCumulative { get; set; }
		public NotifyValue<bool> IsSchedules { get; set; }
		public NotifyValue<bool> IsNotSchedules { get; set; }
		public NotifyValue<bool> IsBonusesGood { get; set; }
		public NotifyValue<bool> IsNotBonusesGood { get; set; }
		public NotifyValue<bool> IsNotBonuses { get; set; }
		public NotifyValue<bool> IsBonus { get; set; }
		public NotifyValue<bool> IsNotBonus { get; set; }
		public NotifyValue<bool> IsNotScheduleFix { get; set; }
		public bool IsCreate { get; set; }
		public NotifyValue<bool> MinMarkupPercentEnabled { get; set; }
		public NotifyValue<bool> CanSave { get; set; }
		public NotifyValue<bool> CanAdd { get; set; }
		public NotifyValue<bool> CanDelete { get; set; }
		public NotifyValue<bool> IgnoreVitallyImportant { get; set; }
		public bool OldAdresesIsAll { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();
			// Adding a row to this list also adds it to the document and revalidates it, and
			// removing a row detaches it. Only Add and Remove actions are handled, so other
			// actions such as Replace or Reset never reach the document.
			Ranges.CollectionChanged += (sender, args) =>
			{
				if (args.Action == NotifyCollectionChangedAction.Add) {
					foreach (DiscountRange newRange in args.NewItems) {
						newRange.PropertyChanged += EntityViewModelPropertyChanged;
						newRange.DiscountType = Doc;
						Doc.Value.Ranges.Add(newRange);
					}
					Doc.Value.ValidateRanges();
				}
				if (args.Action == NotifyCollectionChangedAction.Remove) {
					foreach (DiscountRange oldRange in args.OldItems) {
						oldRange.PropertyChanged -= EntityViewModelPropertyChanged;
						Doc.Value.RemoveRange(oldRange);
					}
				}
			};

			// Mirrors the range handler for schedule rows.
			Schedules.CollectionChanged += (sender, args) => {
				if (args.Action == NotifyCollectionChangedAction.Add) {
					foreach (DiscountSchedule newSchedules in args.NewItems) {
						newSchedules.PropertyChanged += EntityViewModelPropertyChanged;
						newSchedules.DiscountType = Doc;
						Doc.Value.Schedules.Add(newSchedules);
					}
					Doc.Value.ValidateRanges();
				}
				if (args.Action == NotifyCollectionChangedAction.Remove) {
					foreach (DiscountSchedule oldSchedules in args.OldItems) {
						oldSchedules.PropertyChanged -= EntityViewModelPropertyChanged;
						Doc.Value.RemoveSchedule(oldSchedules);
					}
				}
			};

			// The throttle applies only the last change after the timeout passes on the UI
			// scheduler, so a quick on-off toggle updates the flag once.
			Doc.ObservableForProperty(x => x.Value.IgnoreSupplierPrice)
				.Throttle(Consts.FilterUpdateTimeout, UiScheduler)
				.Subscribe(_ => {
				MinMarkupPercentEnabled.Value = !Doc.Value.IgnoreSupplierPrice;
			});
			Doc.ObservableForProperty(x => x.Value.DiscountAlgorithmId).
				Throttle(Consts.ScrollLoadTimeout, UiScheduler)
				.Subscribe(x => {
					// Each flag pair reflects one algorithm. For example, Schedule makes
					// IsSchedules true, IsNotScheduleFix false and IsNotBonuses true, while Fix
					// makes only IsNotScheduleFix false. A null document makes every positive flag
					// false.
					IsCumulative.Value = Doc.Value?.DiscountAlgorithmId == DiscountAlgorithmEnum.Cumulative;
					IsNotCumulative.Value = !IsCumulative.Value;
					IsSchedules.Value = Doc.Value?.DiscountAlgorithmId == DiscountAlgorithmEnum.Schedule;
					IsNotSchedules.Value = !IsSchedules.Value;
					IsBonusesGood.Value = Doc.Value?.DiscountAlgorithmId == DiscountAlgorithmEnum.BonusesGood;
					IsNotBonusesGood.Value = !IsBonusesGood.Value;

					IsBonus.Value = Doc.Value?.DiscountAlgorithmId == DiscountAlgorithmEnum.Bonus;
					IsNotBonus.Value = !IsBonus.Value;

					IsNotBonuses.Value = IsNotBonusesGood.Value && IsNotBonus.Value;
					IsNotScheduleFix.Value = !(IsSchedules.Value || Doc.Value?.DiscountAlgorithmId == DiscountAlgorithmEnum.Fix);
				});
			// Pushes the check box value into the document whenever one is present; Load seeds it
			// from the document.
			IgnoreVitallyImportant.Subscribe(x => {
				if (Doc.Value!= null) {
					Doc.Value.IgnoreVitallyImportant = x;
				}
			});
		}

		public override async Task Load()
		{
			// First throws if no discount type has this id.
			if (!IsCreate && !Doc.HasValue) {
				Doc.Value = await Session(s => s.Query<DiscountType>()
					.Where(x => x.Id == _id)
					.Fetch(x => x.Address)
					.Fetch(x => x.Ranges)
					.Fetch(x => x.Lines)
					.Fetch(x => x.Schedules)
					.Fetch(x => x.Bonuses)
					.OrderBy(x => x.Name)
					.ToList()
					.First());
			}
			Lines.Reset(Doc.Value.Lines);
			// Ranges are listed by their lower bound, and schedules by day, then start time, then
			// end time.
			Ranges.Reset(Doc.Value.Ranges.OrderBy(x => x.GreaterOrEqual));
			Schedules.Reset(Doc.Value.Schedules.OrderBy(x => x.DayOfWeek)
				.ThenBy(x => x.FromTime)
				.ThenBy(x => x.ToTime));
			Bonuses.Reset(Doc.Value.Bonuses);
			IgnoreVitallyImportant.Value = Doc.Value.IgnoreVitallyImportant;
			// A null Address means the discount covers all addresses. This placeholder with id 0
			// stands for that case in the list, and Save turns it back into null by matching its
			// name.
			var addr = new Address(0, "Все адреса");
			Addresses2.Value = new List<Address> { addr };
			Addresses2.Value.AddRange(Addresses);
			if (Doc.Value.Address == null) {
				Doc.Value.Address = addr;
				// Save uses this to refuse narrowing a discount that covered all addresses to a
				// single address.
				OldAdresesIsAll = true;
			}
			else {
				// The address box binds its selection to Doc.Value.Address and selects only an item of its list.
				Doc.Value.Address = Addresses.FirstOrDefault(x => x.Id == Doc.Value.Address.Id) ?? Doc.Value.Address;
				OldAdresesIsAll = false;
			}
			// Shown again now that the list and the address are set.
			Doc.Refresh();

			// Saving, adding and deleting all follow the single reference-book write permission.
			var edit = Login.HasWritePermission( PermissionItem.ReferenceBook);
			CanSave.Value = edit;
			CanAdd.Value = edit;
			CanDelete.Value = edit;
		}

		public async Task Save()
		{
			// Discounts of this kind cannot be saved from this screen.
			if (Doc.Value.DiscountAlgorithmId == DiscountAlgorithmEnum.ProductOfTheDay) {
				Manager.Warning("Данный тип скидки доступен для создания только в Личном кабинете аптеки в разделе \"Справочники - Виды скидок\"");
				return;
			}
			if (!IsValid(Doc.Value)) {
				return;
			}
			// Only the first validation message is shown, and nothing is saved while any remain.
			var issuePeriodMessages = Doc.Value.ValidateRanges();
			if (issuePeriodMessages.Any()) {
				Manager.Warning(issuePeriodMessages.First());
				return;
			}

			WasCancelled = false;

			if (Doc.Value.Address?.Name == "Все адреса") {
				Doc.Value.Address = null;
			}
			else {
				// When editing a discount that covered all addresses, choosing one address is
				// refused. Creating one, or keeping the all-addresses choice, is allowed.
				if (OldAdresesIsAll && !IsCreate) {
					Manager.Warning("Выбранная скидка относится ко всем аптекам сети, для изменения набора аптек (выбора конкретной аптеки), - удалите скидку и создайте ее заново. Если к скидке привязаны дисконтные или бонусные карты, то сначала создайте новую скидку, а затем удалите старую, назначив картам новую скидку.");
					return;
				}
			}
			// Collections that the chosen algorithm does not use are emptied before saving. For
			// example, Cumulative keeps only Ranges and Lines, and BonusesGood keeps Bonuses but
			// drops Lines.
			if (Doc.Value.DiscountAlgorithmId != DiscountAlgorithmEnum.Schedule) {
				Doc.Value.Schedules.Clear();
			}
			if (Doc.Value.DiscountAlgorithmId != DiscountAlgorithmEnum.Cumulative) {
				Doc.Value.Ranges.Clear();
			}

			if (Doc.Value.DiscountAlgorithmId != DiscountAlgorithmEnum.BonusesGood) {
				Doc.Value.Bonuses.Clear();
			}
			else {
				Doc.Value.Lines.Clear();
			}

			await Session(s => Doc.Value.Save(s));
			// Lets other screens that show discount types reload them.
			NotifyDbChanged(typeof(DiscountType));
			TryClose();
		}

		public void Close()
		{
			TryClose();
		}

		public async Task Add()
		{
			// Keeps opening the dialog so several items can be added in a row. A cancel or a
			// duplicate warning ends the loop.
			while (true) {
				if (IsBonusesGood) {
					var bonus = new DiscountBonus(Doc.Value);
					var dlg = new EditDiscountBonus(bonus, isCreate: true);
					await ExecuteAsync(new DialogResult(dlg));
					if (dlg.WasCancelled) {
						return;
					}
					var producerId = bonus.Producer?.Id;
					// The local check counts an item as a duplicate when the product matches and
					// the producer ids are equal, and two missing producers also match.
					var isAlreadyExist = Bonuses.Any(x => 
						x.Product.GuidId == bonus.Product.GuidId
						&& x.Producer?.Id == producerId);
					if (isAlreadyExist) {
						Manager.Warning($"Товар '{bonus.ProductName}' в списке уже существует");
						return;
					}

					var addressId = Doc.Value.Address?.Id;
					// Looks for the same product and producer in another discount type that
					// applies to all addresses or to this document's address.
					var duplicateBonus = await Session(s => s.Query<DiscountBonus>()
						.Fetch(x => x.DiscountType).ThenFetch(x => x.Address)
						.Where(x => x.DiscountType.Id != Doc.Value.Id)
						.Where(x => x.DiscountType.Address == null || x.DiscountType.Address.Id == addressId)
						.Where(x => x.Product.GuidId == bonus.Product.GuidId && x.Producer.Id == producerId)
						.FirstOrDefault());
					if (duplicateBonus != null) {
						Manager.Warning($"Товар '{duplicateBonus.ProductName}' уже добавлен в бонусную скидку '{duplicateBonus.DiscountType.Name}'");
						return;
					}
					// Bonuses and Lines have no collection handlers, unlike Ranges and Schedules,
					// so each addition goes to both the view list and the document.
					Bonuses.Add(bonus);
					Doc.Value.Bonuses.Add(bonus);
				}
				else {
					var dlg = new ProductChooser();
					await ExecuteAsync(new DialogResult(dlg, false, true) {
						WidthFactor = 0.9
					});
					if (dlg.WasCancelled) {
						return;
					}
					var line = new ProductWithoutDiscount(Doc, dlg.CurrentProduct.Value);
					Lines.Add(line);
					Doc.Value.Lines.Add(line);
				}
			}
		}

		public async Task EnterBonus()
		{
			if (!IsBonusesGood) {
				return;
			}
			// Edits the selected bonus in place. The row is refreshed afterwards even when the
			// dialog was cancelled.
			var dlg = new EditDiscountBonus(CurrentBonus.Value, isCreate: false);
			await ExecuteAsync(new DialogResult(dlg));
			CurrentBonus.Value.NotifyUpdate();
		}

		public void  Delete()
		{
			// Removes the selected item from both the document and the view list, since neither
			// list updates the other.
			if (IsBonusesGood) {
				Doc.Value.Bonuses.Remove(CurrentBonus.Value);
				Bonuses.Remove(CurrentBonus.Value);
			}
			else {
				Doc.Value.Lines.Remove(CurrentLine.Value);
				Lines.Remove(CurrentLine.Value);
			}
		}
	}
}
