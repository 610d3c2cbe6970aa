// Stand-in for ReactiveUI's ReactiveCollection<T> (gone from ReactiveUI 20): only the members DrateMex.Net calls.
// An observable collection whose Reset swaps the whole content with a single Reset notification.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reactive.Linq;

namespace ReactiveUI
{
	public class ReactiveCollection<T> : ObservableCollection<T>
	{
		public ReactiveCollection()
		{
		}

		public ReactiveCollection(IEnumerable<T> items) : base(items)
		{
		}

		// Every change of the content.
		public IObservable<NotifyCollectionChangedEventArgs> Changed
			=> Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
				h => CollectionChanged += h, h => CollectionChanged -= h).Select(x => x.EventArgs);

		public void Reset(IEnumerable<T> items)
		{
			CheckReentrancy();
			Items.Clear();
			if (items != null) {
				foreach (var item in items)
					Items.Add(item);
			}
			OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
			OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}
	}
}
