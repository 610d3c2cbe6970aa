/*
 * Defect status of goods: unknown, possible, defective or not; Unknown is zero.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models.Inventory
{
	public enum RejectStatus
	{
		[Description("Неизвестно")]
		Unknown = 0,
		[Description("Возможно")]
		Perhaps = 1,
		[Description("Брак")]
		Defective = 2,
		[Description("Нет")]
		NotDefective = 3
	}
}
