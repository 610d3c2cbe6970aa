/*
 * Row models for a product movement report at three levels. ProductMovementCatalog holds
 * quantities per catalog, ProductMovementAddress adds an address, and ProductMovementRow adds
 * document, batch and cost details. Derived properties compute the start quantity, the sums and
 * the display strings. At each level IdEquals compares by that level's key (catalog guid, address
 * id or stock id) and falls back to Equals when the key is unset.
 */
using System;
using System.Collections.Generic;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
    public class ProductMovementRow : ProductMovementAddress
    {
        public string NumberDoc;
        public string DisplayDoc;
        public DateTime? DateDoc;
        public string SerialNumber;
        public string Period;
        public string WaybillNumber;

        public Guid StockId { get; set; }
        public DateTime? ActionDate { get; set; }
        public decimal? SupplierCost { get; set; }
        public decimal? RetailCost { get; set; }
		public decimal SupplierCostWithoutNds { get; set; }
        public decimal StockRetailCost { get; set; }
        /// <summary>
        /// Shows the serial number, with the period added after " - " when the period is not blank.
        /// </summary>
        public string Party => String.IsNullOrWhiteSpace(Period) ? SerialNumber : SerialNumber + " - " + Period;
        public string PartyDoc => "Приходная накладная " + WaybillNumber;
        public decimal DiscountSum { get; set; }
        public decimal? InSupplierSum => InQuantity * SupplierCost;
        /// <summary>
        /// The discount is subtracted only when something came in. InQuantity 2, RetailCost 100 and
        /// DiscountSum 10 give 190, while InQuantity 0 gives 0. A null RetailCost makes the sum
        /// null.
        /// </summary>
        public decimal? InRetailSum => (InQuantity * RetailCost) - (InQuantity == decimal.Zero ? decimal.Zero : DiscountSum);
        public decimal? OutSupplierSum => OutQuantity * SupplierCost;
        /// <summary>
        /// Mirrors InRetailSum but adds the discount on outgoing quantity.
        /// </summary>
        public decimal? OutRetailSum => (OutQuantity * RetailCost) + (OutQuantity == decimal.Zero ? decimal.Zero : DiscountSum);
		public decimal? OutSupplierSumWithoutNds => OutQuantity * SupplierCostWithoutNds;
        public string DocAndActionDate { get; set; }
        /// <summary>
        /// True only when DisplayDoc is exactly "Переоценка".
        /// </summary>
        public bool IsHidden => DisplayDoc == "Переоценка";
        /// <summary>
        /// {2:d} uses the current culture's short date; a null DateDoc prints as empty.
        /// </summary>
        public string Doc => String.Format("{0} {1} от {2:d}", DisplayDoc, NumberDoc, DateDoc);
        public decimal? Coeff { get; set; }

        /// <summary>
        /// A non-empty StockId assumes the other item is also a ProductMovementRow, since it is
        /// cast directly.
        /// </summary>
        public override bool IdEquals(object item1)
        {
            if (StockId == Guid.Empty)
                return Equals(item1);
            return StockId == ((ProductMovementRow)item1).StockId;
        }
    }

    public class ProductMovementCatalog : BaseNotify, IHasIdentity
    {
        bool _selected;

        public ProductMovementCatalog() => IsNotifying = true;

        public string Catalog { get; set; }
        public uint? DescriptionId { get; set; }
        public Guid CatalogGuidId { get; set; }

        /// <summary>
        /// Derived backwards from the closing balance. End 5, In 3 and Out 2 give a start of 4.
        /// </summary>
        public decimal StartQuantity => EndQuantity - InQuantity + OutQuantity;
        public decimal InQuantity { get; set; }
        public decimal? InMultiplicy { get; set; }
        public decimal OutQuantity { get; set; }
        public decimal? OutMultiplicy { get; set; }
        public decimal EndQuantity { get; set; }

        /// <summary>
        /// Takes the larger of the two multiplicities and treats a missing one as 1.
        /// </summary>
        public decimal Multiplicy
        {
            get
            {
                return Math.Max(InMultiplicy ?? 1, OutMultiplicy ?? 1);
            }
        }

        public virtual string DisplayedInQuantity
        {
            get
            {
                // A null multiplicity fails the comparison, so only a value above 1 gives
                // "quantity/multiplicity", for example "12/6".
                if (InMultiplicy > 1)
                    return String.Format("{0:0.##}/{1:0.##}", InQuantity, InMultiplicy);
                return InQuantity.ToString("0.##");
            }
        }

        public virtual string DisplayedOutQuantity
        {
            get
            {
                if (OutMultiplicy > 1)
                    return String.Format("{0:0.##}/{1:0.##}", OutQuantity, OutMultiplicy);
                return OutQuantity.ToString("0.##");
            }
        }   

        public virtual string DisplayedEndQuantity
        {
            get
            {
                // Balances use the combined multiplicity and skip the suffix for a zero quantity.
                if (EndQuantity != decimal.Zero && Multiplicy > 1)
                    return String.Format("{0:0.##}/{1:0.##}", EndQuantity, Multiplicy);
                return EndQuantity.ToString("0.##");
            }
        }

        public virtual string DisplayedStartQuantity
        {
            get
            {
                if (StartQuantity != decimal.Zero && Multiplicy > 1)
                    return String.Format("{0:0.##}/{1:0.##}", StartQuantity, Multiplicy);
                return StartQuantity.ToString("0.##");
            }
        }

        public List<ProductMovementAddress> Addresses { get; set; }

		public virtual bool Selected
        {
            get
            {
                return _selected;
            }
            set
            {
				// Raises PropertyChanged only on a real change, so bound views and subscribers are
				// not notified for repeated assignments.
				if (Selected != value)
				{
					_selected = value;
					OnPropertyChanged();
				}
            }
        }

        public virtual bool IdEquals(object item1)
        {
            if (CatalogGuidId == Guid.Empty)
                return Equals(item1);
            return CatalogGuidId == ((ProductMovementCatalog)item1).CatalogGuidId;
        }
    }

    public class ProductMovementAddress : ProductMovementCatalog
    {
        public uint AddressId { get; set; }
        public string Address { get; set; }

        public override bool IdEquals(object item1)
        {
            if (AddressId == 0)
                return Equals(item1);
            return AddressId == ((ProductMovementAddress)item1).AddressId;
        }

        /// <summary>
        /// The hash matches the address key used by IdEquals: AddressId when set, otherwise the
        /// object's own hash.
        /// </summary>
        public class Comparer : IEqualityComparer<ProductMovementAddress>
        {
            public bool Equals(ProductMovementAddress x, ProductMovementAddress y)
            {
                return x.IdEquals(y);
            }

            public int GetHashCode(ProductMovementAddress obj)
            {
                if (obj.AddressId == 0)
                    return obj.GetHashCode();
                return obj.AddressId.GetHashCode();
            }
        }
    }
}
