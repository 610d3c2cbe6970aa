/*
 * Holds one line of an inventory count: the book quantity taken from a stock record (available
 * plus reserved) against the counted fact quantity, with the difference and the sums derived at
 * retail cost. Setting the fact quantity raises change notifications for every value computed from
 * it, so bound views refresh them together. The difference feeds both act interfaces: a shortage
 * gives a positive write-off quantity and a surplus a positive inventory-act quantity. Lines added
 * from the product catalog with no stock record are flagged and must not keep a zero count.
 */
using System;
using System.ComponentModel.DataAnnotations;
using DrateMex.Net.Client.ViewModels.Inventory;
using DrateMex.Net.Client.ViewModels.Parts;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Print;
using NHibernate;
using NHibernate.Linq;
using Common.Tools;
using Common.NHibernate;
using NHibernate.Criterion;

namespace DrateMex.Net.Client.Models.Inventory
{
	public partial class Inventory2Line : BaseLine, IWriteoffActLine, IInventoryActLine, IDataErrorInfo2
	{
		private decimal factQuantity;
		private string serialNumber;
		private string barcode;
		private DateTime? exp;

		public virtual string DisplayedQuantity => GetDisplayQuantity(Quantity);

		public Inventory2Line() { }
		public Inventory2Line(Inventory2Doc doc, Stock stock, decimal factQuantity, bool stockIsNew = false)
		{
			Stock.Copy(stock, this);
			Stock = stock;
			FactQuantity = factQuantity;
			StockIsNew = stockIsNew;
			Doc = doc;
			// Reserved units count as on hand: 7 available plus 3 reserved gives 10, so a fact
			// count of 8 gives a difference of -2.
			Quantity = stock.Quantity + stock.ReservedQuantity;
		}
		public Inventory2Line(Inventory2Doc doc, decimal factQuantity)
		{
			FactQuantity = factQuantity;
			StockIsNew = true;
			Doc = doc;
			// With no stock record the book quantity is zero, so the whole counted amount shows as
			// surplus.
			Quantity = decimal.Zero;
		}

		public virtual Inventory2Doc Doc { get; set; }
		public virtual decimal? SupplierSumWithoutNds => Quantity * (SupplierCostWithoutNds ?? 0);
		public virtual decimal? SupplierSum => Quantity * (SupplierCost ?? 0);
		public override string SerialNumber
		{
			get => serialNumber;
			set
			{
				serialNumber = value;
				OnPropertyChanged();
			}
		}
		public override DateTime? Exp
		{
			get => exp;
			set
			{
				exp = value;
				OnPropertyChanged();
			}
		}
		public override string Barcode
		{
			get => barcode;
			set
			{
				barcode = value;
				OnPropertyChanged();
			}
		}
		/// <summary>
		/// Multiplication binds before ??, so a null RetailCost yields 0 rather than null.
		/// </summary>
		public virtual decimal RetailSum => Quantity * RetailCost ?? 0;

		/// <summary>
		/// Sign is flipped so a shortage is positive: book 10, fact 8 gives a difference of -2 and
		/// a write-off quantity of 2.
		/// </summary>
		public virtual decimal WriteoffActQuantity => -DifferenceQuantity;
		public virtual decimal? WriteoffActRetailSum => WriteoffActQuantity * RetailCost;

		public virtual decimal InventoryActQuantity => DifferenceQuantity;
		public virtual decimal InventoryActRetailSum => InventoryActQuantity * RetailCost ?? 0;

		public virtual decimal FactQuantity
		{
			get => factQuantity;
			set
			{
				factQuantity = value;
				OnPropertyChanged();
				OnPropertyChanged(nameof(FactRetailSum));
				OnPropertyChanged(nameof(DifferenceQuantity));
				OnPropertyChanged(nameof(DifferenceRetailSum));
				OnPropertyChanged(nameof(FactQuantityForEdit));
			}
		}
		[IgnoreAttribute]
		public virtual string FactQuantityForEdit
		{
			get => GetDisplayQuantity(FactQuantity);
			set
			{
				// Only whole-number text is accepted; input such as "2.5" or "abc" fails to parse
				// and leaves FactQuantity unchanged.
				int i;
				if(Int32.TryParse(value, out i))
					this.FactQuantity = i;
			}
		}

		public virtual decimal FactRetailSum => FactQuantity * RetailCost ?? 0;
		public virtual decimal DifferenceQuantity => FactQuantity - Quantity;
		public virtual decimal DifferenceRetailSum => DifferenceQuantity * RetailCost ?? 0;
		public override BaseDoc Owner => Doc;

		public override Stock GetStock()
		{
			return Stock;
		}

		public virtual Stock Stock { get; set; }
		//Строка добавлена из каталога товаров и не имеет соответствующей записи в строках
		public virtual bool StockIsNew { get; set; }
		public virtual DateTime UpdateDate { get; set; }

		/// <summary>
		/// Takes the first character of the product name, so Product must be non-empty here.
		/// </summary>
		public virtual char AlphabetIndex => Product[0];
		public virtual string StorageShelf => Stock?.StorageShelf;

		/// <summary>
		/// The only check: a catalog-added line whose fact quantity is still zero fails on the
		/// editable quantity column; every other column or case returns no error.
		/// </summary>
		public virtual string this[string columnName] =>
			columnName == nameof(FactQuantityForEdit) && StockIsNew && FactQuantity == decimal.Zero
				? "Строка добавлена из каталога товаров, 'Количество' должно быть больше нуля"
				: null;

		public virtual string Error { get; }

		public virtual string[] FieldsForValidate => new[] {
			nameof(FactQuantityForEdit),
		};

		public override bool GetIsStrictMarking()
		{
			return Stock?.GetIsStrictMarking() ?? false;
		}

		/// <summary>
		/// An unmarked product expects no codes, an unpacked one expects one, otherwise one per
		/// counted unit; a fact quantity of 2.7 is cast to 2.
		/// </summary>
		public override uint GetExpectedStingsCount()
		{
			if (!IsMarking)
				return 0;
			if(IsUnpacked)
				return 1;
			return (uint)FactQuantity;
		}
	}
}
