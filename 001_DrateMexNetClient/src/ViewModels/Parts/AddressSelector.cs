using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;

namespace DrateMex.Net.Client.ViewModels.Parts
{
	/// <summary>
	/// Address filter of report screens (view: Views/Parts/AddressSelectorView): the All box, or the
	/// addresses ticked in the list. OnDeactivate remembers the choice per screen type and Init
	/// restores it while the program runs.
	/// </summary>
	public class AddressSelector : BaseNotify
	{
		// Ticked address ids per screen type; null means All.
		private static readonly Dictionary<string, uint[]> saved = new Dictionary<string, uint[]>();

		private readonly SlimScreen screen;
		private readonly string key;
		private readonly NotifyValue<IList<Selectable<Address>>> items
			= new NotifyValue<IList<Selectable<Address>>>(new List<Selectable<Address>>());

		public AddressSelector(SlimScreen screen, string allLabel)
		{
			this.screen = screen;
			key = screen.GetType().FullName;
			AllLabel = allLabel;
			FilterChanged = Observable.Merge(All.Changed().Cast<object>(),
				items.Changed().Cast<object>(),
				items.FilterChanged().Cast<object>());
		}

		public string AllLabel { get; }

		public NotifyValue<bool> All { get; } = new NotifyValue<bool>(true);

		public IList<Selectable<Address>> Addresses
		{
			get => items.Value;
			set
			{
				items.Value = value ?? new List<Selectable<Address>>();
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Fires when All, the list or a tick changes.
		/// </summary>
		public IObservable<object> FilterChanged { get; }

		/// <summary>
		/// Fills the list from the screen's addresses with the remembered choice.
		/// </summary>
		public void Init()
		{
			saved.TryGetValue(key, out var ids);
			Addresses = (screen.Addresses ?? new Address[0])
				.Select(x => new Selectable<Address>(x, x.Name) { IsSelected = ids == null || ids.Contains(x.Id) })
				.ToList();
			All.Value = ids == null;
		}

		public void OnDeactivate()
		{
			saved[key] = All.Value ? null : Addresses.Where(x => x.IsSelected).Select(x => x.Item.Id).ToArray();
		}

		/// <summary>
		/// Every listed address under All, else the ticked ones.
		/// </summary>
		public Address[] GetActiveFilter()
		{
			return Addresses.Where(x => All.Value || x.IsSelected).Select(x => x.Item).ToArray();
		}
	}
}
