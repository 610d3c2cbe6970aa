/*
 * Shows and edits per-address stock thresholds and order quantities for products, each tagged with
 * any promotions that apply. Any change to tracked MinimumResidue data, the search text or the
 * address filter reloads the grid. The reload is throttled, then LoadItems runs one raw SQL batch
 * through Dapper over the session's connection. Add, EnterItem and Fill open dialogs and then
 * refresh. SaveItem handles in-grid edits, Delete removes rows, and SaveBatchLines replaces the
 * batch lines of the selected addresses. Write permission on the reference book, read in
 * OnInitialize, decides which commands are enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Orders;
using Common.NHibernate;
using Common.Tools;
using DynamicData.Binding;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using ReactiveUI;
using NHibernate.Linq;
using System.Runtime.CompilerServices;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows;
using System.Data;
using Dapper;
using Devart.Data.MySql;
using Caliburn.Micro;
using System.Data.Common;
using Microsoft.Win32;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class MinimumResidues : SlimScreen, IPrintable
	{
		public MinimumResidues() : base()
		{
			// Created in the constructor because OnInitialize subscribes to its changes and Load
			// fills its source.
			AddressSelector = new AddressesFilterSaveState(this);
			DisplayName = "Справочник неснижаемых остатков";
		}

		public AddressesFilterSaveState AddressSelector { get; }

		public NotifyValue<bool> CanAdd { get; } = new NotifyValue<bool>();
		public NotifyValue<bool> CanDelete { get; } = new NotifyValue<bool>();
		public NotifyValue<bool> CanEdit { get; } = new NotifyValue<bool>();
		public NotifyValue<bool> CanFill { get; } = new NotifyValue<bool>();
		public NotifyValue<bool> CanSaveBatchLines { get; set; } = new NotifyValue<bool>();
		public NotifyValue<bool> IsLoading { get; } = new NotifyValue<bool>();
		public NotifyValue<string> SearchText { get; } = new NotifyValue<string>();
		public ObservableCollectionExtended<MinimumResidueItem> Items { get; } = new ObservableCollectionExtended<MinimumResidueItem>();
		public ObservableCollectionExtended<MinimumResidueItem> SelectedItems { get; } = new ObservableCollectionExtended<MinimumResidueItem>();
		public NotifyValue<MinimumResidueItem> CurrentItem { get; } = new NotifyValue<MinimumResidueItem>();

		protected override void OnInitialize()
		{
			base.OnInitialize();

			TrackDb(typeof(MinimumResidue));
			// All three sources feed one pipeline, and Throttle waits for
			// Consts.TextInputLoadTimeout of quiet on the UI scheduler, so a burst of keystrokes
			// costs a single query.
			DbReloadToken
				.Merge(SearchText)
				.Merge(AddressSelector.GetChanges())
				.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.SelectMany(_ => RxQuery(LoadItems))
				.Subscribe(x =>
				{
					// A null result is ignored. Otherwise the current row's Id is kept across
					// Items.Load and matched again, so the selection survives a reload; if that
					// row is gone, CurrentItem becomes null and the subscription below turns off
					// Edit and Delete.
					if (x == null)
						return;
					var currentId = CurrentItem.Value?.Id;

					Items.Load(x);
					if (currentId != null)
						CurrentItem.Value = x.FirstOrDefault(y => y.Id == currentId);
				}, CloseCancellation.Token);

			// Read once here; every enable flag below, including the per-row ones, reuses this
			// value.
			var canWrite = Login.HasWritePermission(PermissionItem.ReferenceBook);
			CanAdd.Value = canWrite;
			CanFill.Value = canWrite;
			CanSaveBatchLines.Value = canWrite;
			CurrentItem.Subscribe(x =>
			{
				CanDelete.Value = x != null && canWrite;
				CanEdit.Value = x != null && canWrite;
			});
		}

		public override Task Load()
		{
			// Resets the filter so only the first entry of Addresses is selected; with no
			// addresses nothing is selected and LoadItems receives an empty id array.
			AddressSelector.SetSource(Addresses);
			AddressSelector.UnselectAll();

			var address = Addresses.Length > 0 ?
				AddressSelector.Value.FirstOrDefault(x => x.Item.Id == Addresses[0].Id) : null;

			if (address != null) address.IsSelected = true;

			return base.Load();
		}

		public ReactiveCollection<MinimumResidueItem> LoadItems(IStatelessSession s)
		{
			// Before Load has set the selector's source there is nothing to filter by, so an empty
			// collection is returned.
			if (AddressSelector.Value == null) return new ReactiveCollection<MinimumResidueItem>();

			var adrs = AddressSelector.Value.Where(x => x.IsSelected).Select(x => x.Item.Id).ToArray();
			// The term always holds the two % signs, so the name condition is always added; a null
			// or empty search gives "%%", which matches every non-null name.
			var term = $"%{SearchText.Value}%";

			var p = new DynamicParameters();
			var builder = new StringBuilder();
			var conditions = new List<string>();
			if (!string.IsNullOrEmpty(term)) {
				conditions.Add("p.name like @term");
				p.Add("term", term);
			}
			// Dapper expands the array parameter into the list for "in @addressIds".
			conditions.Add("a.Id in @addressIds");
			p.Add("addressIds", adrs);
			// Conditions are joined by Implode with " and ", then prefixed with " and " so they
			// extend the fixed "where m.Hidden = 0" clause.
			var where = conditions.Implode(" and ");
			if (where.Length > 0)
				where = $" and {where}";

			// A memory temp table maps PromotionType values to their descriptions so the SQL can
			// list readable names. It is dropped first in case an earlier run left it on this
			// connection.
			builder.AppendLine(@"
drop temporary table if exists promotion_descriptions;
create temporary table promotion_descriptions (
	id int not null,
	description varchar(255),
	primary key (id)
) engine=memory;");

			// Values with no description are skipped. Each parameter name carries the numeric
			// value, so value 3 becomes @id3 and @description3, keeping names unique.
			foreach (PromotionType value in Enum.GetValues(typeof(PromotionType))) {
				var description = value.GetDescription();
				if (String.IsNullOrEmpty(description))
					continue;

				var id = (int)value;
				p.Add("id" + id, id);
				p.Add("description" + id, description);
				builder.AppendLine($"insert into promotion_descriptions(id, description) values (@id{id}, @description{id});");
			}

			// Subquery pi gathers, per product GUID and producer, the distinct promotion
			// descriptions from offers that have a PromotionId and from visible stock with status
			// 0 and some quantity or reservation. IsMarketingPromotion is 1 when such a match
			// exists.
			var data = new ReactiveCollection<MinimumResidueItem>(s.Connection.Query<MinimumResidueItem>($@"
{builder}
select m.Id,
	m.OrderQuantity,
	m.ThresholdQuantity,
	p.name as Product,
	p.GuidId as ProductId,
	a.name as Address,
	a.id as AddressId,
	pr.name as Producer,
	pr.Id as ProducerId,
	if(pi.product_id is null, 0, 1) as IsMarketingPromotion,
	pi.types as MarketingActionTypes,
	m.abc_group
from MinimumResidues m
	join Products p on p.GuidId = m.ProductId
		left join Producers pr on pr.Id = m.ProducerId
	join Addresses a on a.Id = m.AddressId
	left join (
		select m.product_id, m.producer_id, group_concat(distinct d.description order by d.description) as types
		from
		(
			select p.GuidId as product_id, pr.id as producer_id, mp.id as promotion_id
			from offers o
				join products p on p.id = o.productId
				join producers pr on pr.id = o.producerId
				join MPromotions mp on o.PromotionId = mp.id
			where PromotionId is not null
			group by p.GuidId, pr.id, mp.id, mp.promotion_type
			union
			select s.ProductGuidId as product_id, s.ProducerId as producer_id, mp.id as promotion_id
			from stocks s
				join stock_promotions sp on sp.stock_id = s.id
					join MPromotions mp on mp.id = sp.promotion_id
			where s.status = 0 and (s.quantity > 0 or s.reserved_quantity > 0) and s.hidden = 0
			group by s.ProductGuidId, s.ProducerId, mp.id
		) as m
			join MPromotions mp on mp.id = m.promotion_id
			left join promotion_descriptions d on d.id = mp.promotion_type
		group by m.product_id, m.producer_id
	) pi on pi.product_id = p.GuidId and pi.producer_id = pr.id
where m.Hidden = 0
	{where}
order by p.name;

drop temporary table promotion_descriptions;
", p));
			// Runs over the same session and collection before the rows go back to the pipeline.
			Priority.CalculatePriority(s, data);
			return data;
		}

		public async Task Add()
		{
			// New entries default to the first address, so nothing is added when there is none.
			if (Addresses.Length == 0)
				return;

			var item = new MinimumResidue(Addresses[0]);
			var dialog = new AddMinimumResidue(item);
			await ExecuteAsync(new DialogResult(dialog));

			// Refreshes whether the dialog was accepted or cancelled.
			Update();
		}

		/// <summary>
		/// Threshold checks run only when the threshold itself was edited. For threshold 0 with
		/// order 4, the user may set order to 0; for threshold 5 with order 3, order may become 5.
		/// Declining returns false without saving.
		/// </summary>
		public async Task<bool> SaveItem(MinimumResidueItem item, bool wasThresholdQuantityEditing)
		{
			if (item == null)
				return false;
			if (!Login.HasWritePermission(PermissionItem.ReferenceBook))
				return false;

			var gbc = $"\"{DataGridHelper.GetDescription<MinimumResidue>(x => x.ThresholdQuantity)}\"";
			var obj = $"\"{DataGridHelper.GetDescription<MinimumResidue>(x => x.OrderQuantity)}\"";
			//-------------------------------------------------------------------------проверка ограничений 
			if (wasThresholdQuantityEditing && item.ThresholdQuantity == 0 && item.OrderQuantity > 0) {
				if (Manager.Question($"Если значение параметра {gbc} равно 0, то значение параметра {obj} также должно быть равно 0! Установить значение параметра {obj} равным 0?", MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
					item.OrderQuantity = 0;
				}
				else {
					return false;
				}
			}
			else if (wasThresholdQuantityEditing && item.ThresholdQuantity > 0 && item.ThresholdQuantity > item.OrderQuantity) {
				if (Manager.Question($"Значение параметра {gbc} превышает {obj}! Установить значение параметра {obj} равным {item.ThresholdQuantity}?", MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
					item.OrderQuantity = item.ThresholdQuantity;
				}
				else {
					return false;
				}
			}

			// The entity is reloaded by Id and only the two quantities are copied. First throws if
			// the row no longer exists, and IsValid must pass before anything is saved.
			var model = await Query(s => MinimumResidue.Query(s).First(x => x.Id == item.Id));
			model.ThresholdQuantity = item.ThresholdQuantity;
			model.OrderQuantity = item.OrderQuantity;
			if (!IsValid(model))
				return false;

			await Session(s => model.Save(s));

			return true;
		}

		public async Task Edit()
		{
			await EnterItem();
		}

		public async Task EnterItem()
		{
			if (CurrentItem.Value == null
				|| !Login.HasWritePermission(PermissionItem.ReferenceBook)) {
				return;
			}

			var model = await Query(s => MinimumResidue.Query(s).FirstOrDefault(x => x.Id == CurrentItem.Value.Id));
			var dialog = new AddMinimumResidue(model);
			await ExecuteAsync(new DialogResult(dialog));

			Update();
		}

		public async Task Fill()
		{
			// Filling is limited to the currently selected addresses.
			var addressIds = AddressSelector.Value.Where(x => x.IsSelected).Select(x => x.Item.Id).ToArray();
			var dlg = new FillMinimumResidues(addressIds);
			await ExecuteAsync(new DialogResult(dlg));
			if (dlg.WasCancelled || !dlg.Items.Value.Any()) {
				return;
			}
			// With an empty grid there is nothing to clear, so the question is skipped and treated
			// as No. Yes deletes existing entries for these addresses first; Cancel stops before
			// anything changes.
			var result = !Items.Any() ? MessageBoxResult.No
				: Manager.ShowMessageBox("Очистить справочник перед заполнением?\nДа - очистить все позиции.\nНет - добавить отсутвующие позиции.",
					"RenveLia: Внимание", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
			if (result == MessageBoxResult.Cancel) {
				return;
			}
			// The recalculation time is set locally and copied into the stored Settings row in the
			// same session, which is flagged IsNew.
			Settings.Value.ADRLastRecalc = SystemTime2.Now();
			var clearAll = result == MessageBoxResult.Yes;
			var calculated = await Session(s => {
				var items = MinimumResidue.Query(s.Stateless()).Where(x => addressIds.Contains(x.Address.Id)).ToList();
				//разгружаем данные только от этих адресов
				if (clearAll) {
					items.Each(x => x.Delete(s));
					items.Clear();
				}

				// After a clear this set is empty, so every selected dialog item is saved.
				// Otherwise products already present are skipped, matched by product GUID only.
				var itemIds = new HashSet<Guid>(items.Select(x => x.Product.GuidId));
				var toSave = FillMinimumResidues.Convert(dlg.Items.Value.Where(x => x.Selected && !itemIds.Contains(x.ProductId)))
					.ToList();
				toSave.Each(x => x.Save(s));
				var publicSettings = s.Query<Settings>().First();
				publicSettings.ADRLastRecalc = Settings.Value.ADRLastRecalc;
				publicSettings.IsNew = true;
				s.Update(publicSettings);

				return toSave.Concat(items).OrderBy(x => x.Product.Name);
			});
			UpdateData();
		}

		/// <summary>
		/// NotifyDbChanged also fires DbReloadToken in screens tracking MinimumResidue, including
		/// this one, so the grid reloads from the database.
		/// </summary>
		public void UpdateData()
		{
			Update();
			NotifyDbChanged(typeof(MinimumResidue));
		}

		public async Task Delete()
		{
			if (CurrentItem.Value == null)
				return;

			// Without a multi-selection only the current row is deleted, and it is added to
			// SelectedItems for that.
			if (!SelectedItems.Any()) {
				SelectedItems.Add(CurrentItem.Value);
			}

			var multiple = SelectedItems.Count() > 1;
			if (!Confirm(multiple ? "Удалить выбранные строки?" : "Удалить выбранную строку?")) {
				return;
			}

			var deleteDocs = SelectedItems.ToArray();
			// Rows leave the grid before the database delete, so the view updates at once. Each
			// entity is then loaded by Id and deleted in one session.
			deleteDocs.Each(x => Items.Remove(x));
			await Session(s => {
				foreach (var item in deleteDocs) {
					var model = s.Load<MinimumResidue>(item.Id);
					model.Delete(s);
				}
			});
		}

		/// <summary>
		/// All batch lines of the selected addresses are deleted, then dialog items with a non-zero
		/// quantity are saved and flushed in one session. IsLoading is cleared in finally even if
		/// saving throws. A batch reload of unordered lines follows, and the screen closes.
		/// </summary>
		public async Task SaveBatchLines()
		{
			var addressIds = AddressSelector.Value.Where(x => x.IsSelected).Select(x => x.Item.Id).ToArray();
			var dlg = new EditBatchLines(addressIds);
			await ExecuteAsync(new DialogResult(dlg, false, true));
			var batchItems = dlg.Items;
			if (dlg.WasCancelled || !batchItems.Any())
				return;

			try {
				IsLoading.Value = true;
				var saveItems = batchItems.Where(x => x.Quantity != 0).ToList();
				await Session(s => {
					var bl = s.Query<BatchLine>().Fetch(x => x.Address).Where(x => addressIds.Contains(x.Address.Id)).ToList();
					if(bl.Any())
						s.DeleteEach(bl);
					if (saveItems.Any())
						s.SaveEach(saveItems);
					s.Flush();
				});
			}
			finally {
				IsLoading.Value = false;
			}

			Util.LogResult(Shell.Batch(null, BatchMode.ReloadUnordered));

			TryClose();
		}
	}
}
