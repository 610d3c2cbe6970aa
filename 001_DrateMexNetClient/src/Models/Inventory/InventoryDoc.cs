/*
 * Status enums for marking codes exchanged with the Честный знак (Honest Sign) system, and for the
 * reserves made for those codes.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models.Inventory
{
	public enum SgtinActionStatus
	{
		/// <summary>
		/// New is -1, so a default-initialized status is Ready rather than New.
		/// </summary>
		[Description("Добавлен")]
		New = -1,
		[Description("Готов к отправке")]
		Ready = 0,
		[Description("Отправлен, ожидает обработки в ИС Честный знак")]
		Sent = 1,
		[Description("Принят ИС Честный знак")]
		Received = 2,
		[Description("Ошибка обработки ИС Честный знак")]
		Error = 3,
		[Description("Отказано в приеме ИС Честный знак")]
		Refused = 4,
		[Description("Создан документ возврата")]
		ReturnDoc = 5,
		[Description("Подтвержден ИС Честный знак")]
		Processed = 6,
		[Description("Код SSCC распакован")]
		SsccUnpacked = 7,
		[Description("Не выгружается в ИС Честный знак")]
		Ignored = 8,
		// Older names of Ready: a confirmed code not yet sent ("waiting for the session").
		[Description("Готов к отправке")]
		None = Ready,
		/// <summary>
		/// These aliases share value 0 with Ready; ToString on 0 may return any of these names, so
		/// compare values, not names.
		/// </summary>
		[Description("Готов к отправке")]
		W4Session = Ready,
		[Description("Готов к отправке")]
		UpdateRules = Ready
	}

	/// <summary>
	/// Whether a code needs a reserve and whether it was made; NoNeed is the zero default.
	/// </summary>
	public enum SgtinActionReserveStatus
	{
		[Description("Резерв не создается")]
		NoNeed = 0,
		[Description("Требуется создание резерва")]
		NeedCreate = 1,
		[Description("Резерв создан")]
		Reserved = 2,
	}
}
