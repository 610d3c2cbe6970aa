/*
 * Extension helpers for a NotifyValue that holds a list of Selectable wrappers used as a
 * multi-choice filter. They report whether any choice is cleared, return the chosen items, merge
 * selection changes into one stream, and build choice lists from a type's descriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Controls
{
	public static class SelectableHelper
	{
		public static IObservable<System.Reactive.EventPattern<System.ComponentModel.PropertyChangedEventArgs>> FilterChanged<T>(this NotifyValue<IList<Selectable<T>>> selectable)
		{
			// Each new list value is mapped to the merged change streams of its items; a null list
			// contributes an empty stream.
			return selectable.SelectMany(p => p?.Select(x => x.Changed()).Merge() ?? Observable.Empty<System.Reactive.EventPattern<System.ComponentModel.PropertyChangedEventArgs>>());
		}

		public static bool IsFiltred<T>(this NotifyValue<IList<Selectable<T>>> selectable)
		{
			if (selectable.Value == null)
				return false;
			// True only when at least one entry is unselected; a null or empty list counts as
			// unfiltered, and so does a freshly built list because entries start selected.
			return selectable.Value.Count != selectable.Value.Count(x => x.IsSelected);
		}

		public static T[] GetValues<T>(this NotifyValue<IList<Selectable<T>>> selectable)
		{
			// A null list gives an empty array rather than null.
			if (selectable.Value == null)
				return new T[0];
			return selectable.Value.Where(x => x.IsSelected).Select(x => x.Item).ToArray();
		}

		public static List<Selectable<T>> FromEnum<T>(T selected)
		{
			return DescriptionHelper.GetDescriptions(typeof(T))
				.Select(x => new Selectable<T>((T) x.Value, x.Name) { IsSelected = Equals(x.Value, selected) })
				.ToList();
		}

		public static List<Selectable<T>> FromEnum<T>(IEnumerable<T> selected)
		{
			return DescriptionHelper.GetDescriptions(typeof(T))
				.Select(x => new Selectable<T>((T)x.Value, x.Name) { IsSelected = selected.Contains((T)x.Value) })
				.ToList();
		}

		public static List<Selectable<T>> FromEnum<T>()
		{
			// Entries keep the constructor default, so every value starts selected.
			return DescriptionHelper.GetDescriptions(typeof (T))
				.Select(x => new Selectable<T>((T) x.Value, x.Name))
				.ToList();
		}
	}

	public class Selectable<T> : BaseNotify, ISelectable
	{
		private bool isSelected;

		public Selectable(T item) : this(item, null)
		{
		}

		public Selectable(T item, string name)
		{
			Item = item;
			Name = name;
			// New entries start selected, so an untouched filter passes everything.
			isSelected = true;
		}

		public string Name { get; set; }

		public bool IsSelected {
			get => isSelected;
			set
			{
				isSelected = value;
				// The notification fires on every set, even when the value is unchanged.
				OnPropertyChanged();
			}
		}

		public T Item { get; set; }
	}
}
