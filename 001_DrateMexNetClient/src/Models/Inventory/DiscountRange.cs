/*
 * One interval of a cumulative discount scale with change-notifying bounds and discount. It has
 * three flags that Validate sets to mark overlapping, gapped or inverted intervals.
 */
namespace DrateMex.Net.Client.Models.Inventory
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Common.NHibernate;
	using Helpers;

	public class DiscountRange : BaseNotify
	{
		private bool beginOverlap;
		private bool haveGap;
		private bool endLessThanBegin;
		private uint rangeDiscount;
		private decimal greaterOrEqual;
		private decimal less;

		public DiscountRange()
		{
		}

		/// <summary>
		/// With the default less of 0, a range starting above 0 is later flagged EndLessThanBegin.
		/// </summary>
		public DiscountRange(DiscountType discountType, uint rangeDiscount, uint greaterOrEqual = 0, uint less = 0) : this()
		{
			this.DiscountType = discountType;
			this.RangeDiscount = rangeDiscount;
			this.GreaterOrEqual = greaterOrEqual;
			this.Less = less;
		}

		public virtual Guid Id { get; set; }
		public virtual DiscountType DiscountType { get; set; }

		public virtual uint RangeDiscount
		{
			get => rangeDiscount;
			set
			{
				if (rangeDiscount == value)
					return;
				rangeDiscount = value;
				OnPropertyChanged(nameof(RangeDiscount));
			}
		}

		public virtual decimal GreaterOrEqual
		{
			get => greaterOrEqual;
			set
			{
				if (greaterOrEqual == value)
					return;
				greaterOrEqual = value;
				OnPropertyChanged(nameof(GreaterOrEqual));
			}
		}

		public virtual decimal Less
		{
			get => less;
			set
			{
				if (less == value)
					return;
				less = value;
				OnPropertyChanged(nameof(Less));
			}
		}

		[Ignore]
		[Style(nameof(GreaterOrEqual))]
		public virtual bool BeginOverlap
		{
			get => beginOverlap;
			set
			{
				if (beginOverlap == value)
					return;
				beginOverlap = value;
				OnPropertyChanged(nameof(BeginOverlap));
			}
		}

		[Ignore]
		[Style(nameof(GreaterOrEqual))]
		public virtual bool HaveGap
		{
			get => haveGap;
			set
			{
				if (haveGap == value)
					return;
				haveGap = value;
				OnPropertyChanged(nameof(HaveGap));
			}
		}

		[Ignore]
		[Style(nameof(Less))]
		public virtual bool EndLessThanBegin
		{
			get => endLessThanBegin;
			set
			{
				if (endLessThanBegin == value)
					return;
				endLessThanBegin = value;
				OnPropertyChanged(nameof(EndLessThanBegin));
			}
		}

		public static List<string> Validate(ISet<DiscountRange> source)
		{
			var errors = new List<string>();
			// Sorting by lower bound lets each range be compared with its neighbour only. For the
			// first range prev is null, so both lifted comparisons yield false. Example: [0,1000)
			// then [900,…) overlaps, [0,1000) then [1200,…) leaves a gap, and [0,1000) then
			// [1000,…) passes.
			var items = source.OrderBy(m => m.GreaterOrEqual).ToArray();
			DiscountRange prev = null;
			foreach (var item in items) {
				item.EndLessThanBegin = item.Less < item.GreaterOrEqual;
				item.BeginOverlap = prev?.Less > item.GreaterOrEqual;
				item.HaveGap = prev?.Less < item.GreaterOrEqual;
				// Each offending range adds its own message, so the list can repeat the same text.
				// The flags are rewritten on every range, which clears them on ranges that now
				// pass.
				if (item.RangeDiscount >= 100)
					errors.Add("Некорректное значение скидки в интервале");
				if (item.BeginOverlap || item.EndLessThanBegin || item.HaveGap) {
					errors.Add("Некорректно введены границы интервалов");
				}
				prev = item;
			}
			return errors;
		}
	}
}
