/*
 * Product filter choices: all goods, vitally important, mandatory range, awaited items, marketing
 * drugs, and PKU with its narcotic, toxic, combined and other subgroups; values implicit from
 * zero.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.ViewModels {
	public enum FilterType {
		[Description("Все товары")]
		None,
		[Description("Жизненно важные")]
		VitallyImportant,
		[Description("Обязательный ассортимент")]
		Mandatory,
		[Description("Ожидаемые позиции")]
		Awaited,
		[Description("ПКУ")]
		PKU,
		[Description("ПКУ:Наркотические и психотропные")]
		PKUNarcotic,
		[Description("ПКУ:Сильнодействующие и ядовитые")]
		PKUToxic,
		[Description("ПКУ:Комбинированные")]
		PKUCombined,
		[Description("ПКУ:Иные лек.средства")]
		PKUOther,
		[Description("Маркетинговые препараты")]
		Marketing,
	}
}
