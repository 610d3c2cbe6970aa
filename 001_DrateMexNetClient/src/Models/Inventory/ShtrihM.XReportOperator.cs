namespace DrateMex.Net.Client.Models.Inventory
{
	///<summary>
	///Работа с кассовыми аппаратами Штрих
	///http://online.shtrih-m.ru/client/docs/user/SHV/html/SHV_3_241.htm
	///Класс представляет собой адаптер к COM-объекту (драйверу).
	///В качестве второго параметра методов можно использовать значение null, а в качестве третьего - ничего не указывать
	///</summary>
	public partial class ShtrihM : IKKM
	{
		/// <summary>
		/// Table, row and field are kept as strings and together address the cashier-name cell;
		/// DefaultName is the name that goes there. These numbers belong to the register's table
		/// layout, so change them only as a set.
		/// </summary>
		private struct XReportOperator
		{
			/// <summary>
			/// Таблица кассиров (2)
			/// </summary>
			public const string TableNumber = "2";

			/// <summary>
			/// Ряд кассиров (30)
			/// </summary>
			public const string RowNumber = "30";

			/// <summary>
			/// Поле имя кассира (2)
			/// </summary>
			public const string FieldNumber = "2";

			/// <summary>
			/// Имя кассира по умолчанию
			/// </summary>
			public const string DefaultName = "СИСТ. АДМИН.";
		}
	}
}
