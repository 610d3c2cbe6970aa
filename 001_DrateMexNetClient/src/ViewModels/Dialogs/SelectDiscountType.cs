/*
 * Lists the active discount types with a fixed or cumulative algorithm, keeping those bound to no
 * address or to the current one, sorted by name, and selects the first. EnterItem warns and stays
 * open for a cumulative type; only another type clears WasCancelled and closes the dialog, so
 * callers read WasCancelled after close to learn whether CurrentItem was chosen.
 */
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	public class SelectDiscountType : SlimScreenWithAddress
	{
		public SelectDiscountType()
		{
			DisplayName = "Виды скидок";
			WasCancelled = true;
		}

		public override async Task Load()
		{
			// Fetch and FetchMany eager-load the address, ranges, and lines with their products in
			// the same query.
			Items.Value = await Query(s =>
				s.Query<DiscountType>()
					.Fetch(x => x.Address)
					.FetchMany(x => x.Ranges)
					.FetchMany(x => x.Lines)
					.ThenFetch(x => x.Product)
					.Where(x => x.IsActive
						&& (x.DiscountAlgorithmId == DiscountAlgorithmEnum.Fix
							|| x.DiscountAlgorithmId == DiscountAlgorithmEnum.Cumulative)
						&& (x.Address == null || x.Address.Id == Address.Id))
					.OrderBy(x => x.Name)
					.ToList());

			// On an empty list CurrentItem stays unset, so EnterItem returns without closing.
			if (Items.Value.Count > 0)
			{
				CurrentItem.Value = Items.Value[0];
			}
		}

		public NotifyValue<System.Collections.Generic.List<DiscountType>> Items { get; set; }
		public NotifyValue<DiscountType> CurrentItem { get; set; }

		public bool WasCancelled { get; set; }

		public void EnterItem()
		{
			if (CurrentItem.Value == null)
				return;

			if (CurrentItem.Value.DiscountAlgorithmId == DiscountAlgorithmEnum.Cumulative)
			{
				Manager.Warning("Применение накопительной скидки возможно только по накопительной карте");
				return;
			}

			if (CurrentItem.Value.DiscountAlgorithmId == DiscountAlgorithmEnum.Bonus)
			{
				Manager.Warning("Применение бонусной скидки возможно только по бонусной карте");
				return;
			}

			WasCancelled = false;
			TryClose();
		}
	}
}
