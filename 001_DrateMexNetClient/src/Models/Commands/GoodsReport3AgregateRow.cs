/*
 * Holds one aggregated goods-movement row for binding: start, incoming, outgoing and end
 * quantities, turnover sums and a coefficient. Each displayed quantity is formatted with up to two
 * decimals, adding a "/multiplicity" suffix when the relevant multiplicity exceeds 1.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using DrateMex.Net.Client.Helpers;
using Common.Tools;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.Models.Commands
{
    public class GoodsReport3AgregateRow : Helpers.BaseNotify
    {
        private bool _selected;

        public string Value { get; set; }
        public decimal? StartQuatity { get; set; }
        public decimal InQuantity { get; set; }
        public decimal OutQuantity { get; set; }
        public decimal EndQuantity { get; set; }

        /// <summary>
        /// Коэфициент Отношения количества начальные остатки к приходам к расходам плюс конечные остатки 
        /// </summary>
        public decimal? Coeff { get; set; }

        /// <summary>
        /// Сумма оборота (расходы) в розничных ценах (с НДС)
        /// </summary>
        public decimal? OutRetailSum { get; set; }

        /// <summary>
        /// Сумма оборота (расходы) в ценах поставщика без НДС
        /// </summary>
        public decimal? OutSupplierSumWithoutNds { get; set; }
        public decimal? InMultiplicy { get; set; }
        public decimal? OutMultiplicy { get; set; }
        /// <summary>
        /// A null multiplicity counts as 1, so In 6 and Out null gives 6; start and end quantities
        /// use this combined value.
        /// </summary>
        public decimal Multiplicy => Math.Max(InMultiplicy ?? 1, OutMultiplicy ?? 1);

        /// <summary>
        /// A null InMultiplicy makes the comparison false, so the plain number is shown; InQuantity
        /// 12.5 with InMultiplicy 6 shows "12.5/6".
        /// </summary>
        public virtual string DisplayedInQuantity => InMultiplicy > 1
            ? $"{InQuantity:0.##}/{InMultiplicy:0.##}"
            : $"{InQuantity:0.##}";

        public virtual string DisplayedOutQuantity => OutMultiplicy > 1
            ? $"{OutQuantity:0.##}/{OutMultiplicy:0.##}"
            : $"{OutQuantity:0.##}";

        /// <summary>
        /// A zero end quantity shows "0" rather than "0/6".
        /// </summary>
        public virtual string DisplayedEndQuantity => EndQuantity != 0 && Multiplicy > 1
            ? $"{EndQuantity:0.##}/{Multiplicy:0.##}"
            : $"{EndQuantity:0.##}";

        public virtual string DisplayedStartQuatity => StartQuatity != 0 && Multiplicy > 1
            ? $"{StartQuatity:0.##}/{Multiplicy:0.##}"
            : StartQuatity?.ToString("0.##");

        public virtual bool Selected
        {
            get => _selected;
            set
            {
                // Comparing first stops repeated identical sets from notifying bound views.
                if (Selected != value)
                {
                    _selected = value;
                    OnPropertyChanged();
                }
            }
        }
    }
}
