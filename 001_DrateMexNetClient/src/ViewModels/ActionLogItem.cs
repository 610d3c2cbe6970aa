/*
 * Adds a login name to the contract's document log record.
 */
using DrateMex.Net.Client.ViewModels.Dialogs;

namespace DrateMex.Net.Client.ViewModels
{
	public class ActionLogItem : DrateMex.Contract.DocumentLog
	{
		public string LoginName { get; set; }
	}
}
