/*
 * Shows a given list of printable tags so the user can pick one. CurrentItem holds the current
 * choice, and entering an item just closes the screen, with CurrentItem still holding the
 * selection.
 */
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Print;
using Common.NHibernate;
using NHibernate.Linq;
using NHibernate.Util;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class SelectTag : SlimScreen
	{
		public SelectTag(List<TagPrintable> tags)
		{
			Items.Value = tags;
		}
		
		public NotifyValue<IList<TagPrintable>> Items { get; set; }
		public NotifyValue<TagPrintable> CurrentItem { get; set; }

		public void EnterItem()
		{
			TryClose();
		}
	}
}
