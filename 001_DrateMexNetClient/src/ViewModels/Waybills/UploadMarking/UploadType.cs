/*
 * Upload list views: current, sent successfully, or sent unsuccessfully.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.ViewModels.Waybills.UploadMarking {
	public enum UploadType {
		[Description("Текущие")]
		Current,
		[Description("Отправленные успешно")]
		Success,
		[Description("Отправленные неуспешно")]
		Failed
	}
}
