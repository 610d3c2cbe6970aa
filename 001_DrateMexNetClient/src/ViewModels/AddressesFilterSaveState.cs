using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;

namespace DrateMex.Net.Client.ViewModels
{
	/// <summary>
	/// Address filter of the document lists: the screen's addresses, each with a tick. Every tick
	/// set means no filter. The unticked addresses are remembered per screen type on each change
	/// and restored by SetSource while the program runs, so a list opens with the last choice.
	/// </summary>
	public class AddressesFilterSaveState : NotifyValue<Selectable<Address>[]>
	{
		private static readonly Dictionary<string, HashSet<uint>> unselected = new Dictionary<string, HashSet<uint>>();

		private readonly string key;

		public AddressesFilterSaveState(SlimScreen screen)
		{
			key = screen.GetType().FullName;
		}

		public void SetSource(Address[] addresses)
		{
			unselected.TryGetValue(key, out var ids);
			var items = (addresses ?? new Address[0])
				.Select(x => new Selectable<Address>(x, x.Name) { IsSelected = ids == null || !ids.Contains(x.Id) })
				.ToArray();
			foreach (var item in items)
				item.PropertyChanged += (sender, args) => Save();
			Value = items;
		}

		public void UnselectAll()
		{
			foreach (var item in Value ?? new Selectable<Address>[0])
				item.IsSelected = false;
		}

		/// <summary>
		/// The ticked addresses, or null when every address is ticked (or none is known yet).
		/// </summary>
		public Address[] GetFilter()
		{
			var items = Value;
			if (items == null || items.All(x => x.IsSelected))
				return null;
			return items.Where(x => x.IsSelected).Select(x => x.Item).ToArray();
		}

		/// <summary>
		/// Fires when the list is replaced or a tick changes; not on subscription.
		/// </summary>
		public IObservable<object> GetChanges()
		{
			var ticks = this.Select(x => x?.Select(y => y.Changed()).Merge()
					?? Observable.Empty<System.Reactive.EventPattern<System.ComponentModel.PropertyChangedEventArgs>>())
				.Switch();
			return this.Changed().Cast<object>().Merge(ticks.Cast<object>());
		}

		private void Save()
		{
			unselected[key] = new HashSet<uint>((Value ?? new Selectable<Address>[0]).Where(x => !x.IsSelected).Select(x => x.Item.Id));
		}
	}
}
