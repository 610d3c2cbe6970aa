/*
 * A dialog where the user picks a destination address from DstAddresses. OK closes it only once an
 * address is chosen, clearing WasCancelled; any other close leaves WasCancelled true.
 */
using System.Collections.Generic;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Views.Waybills;
using Caliburn.Micro;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Waybills
{
	public class WaybillMoveDialog : Screen, ICancelable
	{
		public WaybillMoveDialog()
		{
			DisplayName = "Перемещение накладной";
			WasCancelled = true;
		}

		public bool WasCancelled { get; set; }
		public List<Address> DstAddresses { get; set; } = new List<Address>();
		public NotifyValue<Address> DstAddress { get; set; } = new NotifyValue<Address>();

		public void OK()
		{
			// Without a chosen address OK does nothing and the dialog stays open.
			if (DstAddress.Value == null)
				return;
			WasCancelled = false;

			TryClose();
		}
	}
}
