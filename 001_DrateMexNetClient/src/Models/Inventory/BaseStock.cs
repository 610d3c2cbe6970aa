using System;
using System.Collections.Generic;
using Common.NHibernate;
using NHibernate;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// What a stock lot and a document line share: the goods, the quantity, the marking state
	/// and the sale bonuses shown to the cashier.
	/// </summary>
	public abstract class BaseStock : BaseSync2
	{
		public virtual Guid Id { get; set; }
		public virtual string Product { get; set; }
		public virtual string Producer { get; set; }
		public virtual decimal Quantity { get; set; }

		[Ignore]
		public virtual bool IsMarking { get; }
		[Ignore]
		public virtual bool IsUnpacked { get; }

		// Bonuses per unit sold; the sums count one unit unless a subclass knows the quantity.
		[Ignore]
		public virtual decimal Bonus { get; set; }
		[Ignore]
		public virtual decimal MarkupBonus { get; set; }
		[Ignore]
		public virtual decimal JunkBonus { get; set; }
		[Ignore]
		public virtual decimal EmployeeBonus { get; set; }
		[Ignore]
		public virtual decimal BonusSum => Bonus;
		[Ignore]
		public virtual decimal MarkupBonusSum => MarkupBonus;
		[Ignore]
		public virtual decimal JunkBonusSum => JunkBonus;
		[Ignore]
		public virtual decimal EmployeeBonusSum => EmployeeBonus;
		[Ignore]
		public virtual decimal BonusesSum => EmployeeBonusSum + MarkupBonusSum + JunkBonusSum;
		[Ignore]
		public virtual bool IsMarketingPromotion => false;

		public virtual bool GetIsStrictMarking() => false;

		/// <summary>
		/// Codes expected for the quantity: none without marking, one code for an opened pack,
		/// else one per whole unit.
		/// </summary>
		public virtual uint GetExpectedStingsCount()
		{
			if (!IsMarking)
				return 0;
			if (IsUnpacked)
				return 1;
			return Quantity > 0 ? (uint)Quantity : 0;
		}

		/// <summary>
		/// Codes that must be scanned: under strict marking every expected code, else none.
		/// </summary>
		public virtual uint GetRequiredSgtinsCount() => GetIsStrictMarking() ? GetExpectedStingsCount() : 0;

		/// <summary>
		/// The employee bonus is a percent of the unit price, in kopecks.
		/// </summary>
		protected virtual decimal CalculateEmployeeBonus(decimal bonus) => 0;

		/// <summary>
		/// Turns the employee bonus percents into money and totals the three bonuses of each item.
		/// </summary>
		public static void CalculateBonuses(IStatelessSession session, App app, List<BaseStock> items)
		{
			foreach (var item in items) {
				item.EmployeeBonus = item.CalculateEmployeeBonus(item.EmployeeBonus);
				item.Bonus = item.MarkupBonus + item.JunkBonus + item.EmployeeBonus;
			}
		}
	}
}
