/*
 * Wraps a copy of a Stock with an in-memory ordered quantity for inline editing. Setting Ordered
 * raises change notices for every sum that depends on it. Each bonus sum multiplies its per-unit
 * bonus by Ordered, or by 1 while nothing is ordered. Equality is by reference only.
 */
using System.ComponentModel;
using System.Reactive;
using DrateMex.Net.Client.Controls.Behaviors;
using DrateMex.Net.Client.ViewModels.Parts;
using ReactiveUI;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using Common.NHibernate;
using Common.Tools;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class OrderedStock : Stock, IInlineEditable
	{
		OrderedStock()
		{
		}

		public OrderedStock(Stock stock)
		{
			Copy(stock, this);
			// TmpId is carried over explicitly through its backing field.
			this._tmpId = stock.TmpId;
		}

		uint? _ordered;
		[Ignore]
		public virtual uint? Ordered
		{
			get { return _ordered; }
			set
			{
				// Notices are raised only when the value actually changes, including changes to or
				// from null.
				if (_ordered != value) {
					_ordered = value;
					OnPropertyChanged(nameof(Ordered));
					OnPropertyChanged(nameof(OrderedSum));
					OnPropertyChanged(nameof(BonusSum));
					OnPropertyChanged(nameof(MarkupBonusSum));
					OnPropertyChanged(nameof(JunkBonusSum));
					OnPropertyChanged(nameof(EmployeeBonusSum));
					OnPropertyChanged(nameof(BonusesSum));
				}
			}
		}

		[Ignore]
		public override decimal BonusSum => Bonus * (Ordered ?? 1);

		[Ignore]
		public override decimal MarkupBonusSum => MarkupBonus * (Ordered ?? 1);

		[Ignore]
		public override decimal JunkBonusSum => JunkBonus * (Ordered ?? 1);

		[Ignore]
		public override decimal EmployeeBonusSum => EmployeeBonus * (Ordered ?? 1);

		/// <summary>
		/// BonusSum is not part of this total.
		/// </summary>
		[Ignore]
		public override decimal BonusesSum => EmployeeBonusSum + MarkupBonusSum + JunkBonusSum;

		public override bool Equals(object obj)
		{
			// Two wrappers of the same stock are never equal.
			return ReferenceEquals(this, obj);
		}

		public override int GetHashCode()
		{
			// Reference-equal objects share the base hash, so the hash stays consistent with
			// Equals.
			return 624022166 + base.GetHashCode();
		}

		[Ignore]
		public virtual decimal? OrderedSum => RetailCost * Ordered;

		[Ignore]
		public virtual uint Value
		{
			// Maps null to 0 and 0 back to null, so entering 0 clears the ordered quantity.
			get { return Ordered ?? 0; }
			set { Ordered = value > 0 ? value : null; }
		}

		[Ignore, Style(Description = "Эквивалент")]
		public virtual bool IsEquivalent { get; set; }
	}
}
