using System.ComponentModel;
using System.Xml.Serialization;

namespace DrateMex.Net.Client.Models.HonestSign.Xml {
	/// <summary>
	/// 11	Недостача – кол-во потерянных МУ при отсутствии иных признаков вывода из оборота, определенных п. 20ст. 2 214 - ФЗ (присутствует уточнение при выводе в разделе "Иные признаки вывода"*)
	///13	Списание без передачи на уничтожение (присутствует уточнение при выводе в разделе "Иные признаки вывода"*)
	///16	Списание разукомплектованной потребительской упаковки (присутствует уточнение при выводе в разделе "Иные признаки вывода"*)
	///26	Выведен из оборота в связи с предоставлением гуманитарной помощи (присутствует уточнение при выводе в разделе "Иные признаки вывода"*).
	/// </summary>
	public enum WithdrawalType {
		/// <summary>
		/// Numeric values match the XmlEnum codes, so a cast to int and the serialized XML text
		/// give the same code. Keep both in step when adding members.
		/// </summary>
		[Description("Недостача")]
		[XmlEnum("11")]
		LackOf = 11,
		[Description("Списание без передачи на уничтожение")]
		[XmlEnum("13")]
		Writeoff = 13,
		[Description("Списание разукомплектованной потребительской упаковки")]
		[XmlEnum("16")]
		WriteoffUnpack = 16,
		[Description("Предоставление гуманитарной помощи")]
		[XmlEnum("26")]
		WriteoffHumanitarianAssistance = 26
	}

	/// <summary>
	/// 1	Выведен из оборота по причине списания
	///2	Выведен из оборота в результате реэкспорта*
	///3	Выведен из оборота в результате отбора образцов*
	///4	Выведен из оборота в результате отпуска по льготному рецепту*
	///5	Выведен из оборота в результате вывода для оказания медицинской помощи*
	///6	Выведен из оборота в результате отгрузки незарегистрированному участнику оборота маркированных товаров (при совершении сделки с юридическими лицами и индивидуальными предпринимателями из иностранных государств, не являющихся членами ЕАЭС)
	///7	Выведен из оборота в результате выборочного контроля
	/// </summary>
	public enum WithdrawalReason {
		/// <summary>
		/// Values start at 1 and equal their XmlEnum text. Zero is no member, so a
		/// default-initialized field serializes as an undefined value.
		/// </summary>
		[Description("Выведен из оборота по причине списания")]
		[XmlEnum("1")]
		Writeoff = 1,
		[Description("Выведен из оборота в результате реэкспорта")]
		[XmlEnum("2")]
		Reexport = 2,
		[Description("Выведен из оборота в результате отбора образцов")]
		[XmlEnum("3")]
		Sampling = 3,
		[Description("Выведен из оборота в результате отпуска по льготному рецепту")]
		[XmlEnum("4")]
		Preferential = 4,
		[Description("Выведен из оборота в результате вывода для оказания медицинской помощи")]
		[XmlEnum("5")]
		HealthСare = 5,
		[Description("Выведен из оборота в результате отгрузки незарегистрированному участнику")]
		[XmlEnum("6")]
		NotRegisterMemember = 6,
		[Description("Выведен из оборота в результате выборочного контроля")]
		[XmlEnum("7")]
		SelectiveControl = 7,
	}
}
