/*
 * Fills the text of an information screen. On Load it sets three observable strings: the version
 * of the assembly that holds ShellViewModel, the login's display name, and one block per entry in
 * Addresses. It then returns the base Load task.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.ViewModels.Dialogs;
using Common.Tools;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels
{
	public class About : SlimScreen
	{
		public About()
		{
			DisplayName = "О программе";
		}

		public NotifyValue<string> AboutText { get; set; }
		public NotifyValue<string> Version { get; set; }
		public NotifyValue<string> LoginId { get; set; }

		public override Task Load()
		{
			Version.Value = "Версия: " + typeof(ShellViewModel).Assembly.GetName().Version;
			LoginId.Value = "Идентификация: " + Login.DisplayName;
			// Each address gives a three-line block: its NameExt, then two mailbox lines whose
			// local part is the address Id. Implode joins the blocks with a blank line between
			// them.
			AboutText.Value = Addresses
				.Select(a => "адрес заказа " + a.NameExt + "\n" +
					$"   E-mail для накладных: {a.Id}@waybills.vendor.example\n" +
					$"   E-mail для отказов: {a.Id}@refused.vendor.example")
				.Implode("\n\n");
			return base.Load();
		}
	}
}
