using DrateMex.Net.Client.Helpers;
using NHibernate;

namespace DrateMex.Net.Client.ViewModels.Offers
{
	//модель для представления в данных о вариантах предложений в разбивке по производителям для всех синонимов одного продукта
	public class CatalogStocksForProducerLine : BaseNotify
	{
		//Id производителя (возможно null)
		public uint? ProducerId { get; set; }
		//Наименование производителя
		public string Producer { get; set; }
		//Суммарное количество препаратов в предложениях для производителя
		public decimal Quantity { get; set; }
		//Суммарная оценочная стоимость предложений производителя в розничном прайс-листе
		public decimal? RetailSum { get; set; }
		//Среднедневные продажи
		public decimal? DailyAverageSales { get; set; }
		/// <summary>
		/// Null when there are no sales figures. "0.#" keeps at most one decimal and drops a
		/// trailing zero, so 2.46 shows as "2.5" and 3.0 as "3".
		/// </summary>
		public string DisplayedDailyAverageSales => DailyAverageSales?.ToString("0.#");
		//Кратность
		public int Multiplicity { get; set; }

		/// <summary>
		/// A multiple of one or less shows the quantity alone. Otherwise it is quantity/multiple,
		/// so 12.5 with 6 shows "12.5/6". "0.##" drops trailing zeros.
		/// </summary>
		public virtual string DisplayedQuantity =>
			Multiplicity > 1 ? $"{Quantity:0.##}/{Multiplicity:0.##}" : Quantity.ToString("0.##");
	}
}
