/*
 * Totals row for a grid of writeoff lines. The array constructor sums quantity, supplier sum and
 * retail sum and labels the row "Итого:". The parameterless constructor leaves every field null.
 */
using System.Linq;
using System.Linq.Expressions;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Waybills;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class WriteoffDocDocSumm
	{
		public WriteoffDocDocSumm()
		{
		}

		public WriteoffDocDocSumm(WriteoffLine[] items)
		{
			Product = "Итого:";
			// An empty array gives 0 for each total, and a null array throws.
			DisplayedQuantity = items.Sum(r => r.Quantity);
			SupplierSum = items.Sum(r => r.SupplierSum);
			RetailSum = items.Sum(r => r.RetailSum);
		}

		public virtual string Product { get; set; }
		public virtual decimal? DisplayedQuantity { get; set; }
		public virtual decimal? SupplierSum { get; set; }
		public virtual decimal? RetailSum { get; set; }
	}
}
