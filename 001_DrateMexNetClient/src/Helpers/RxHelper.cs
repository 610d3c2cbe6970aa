using System;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Linq;

namespace DrateMex.Net.Client.Helpers
{
	public static class RxHelper
	{
		// Every PropertyChanged of the object.
		public static IObservable<EventPattern<PropertyChangedEventArgs>> Changed(this INotifyPropertyChanged value)
		{
			return Observable.FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(
				h => value.PropertyChanged += h, h => value.PropertyChanged -= h);
		}

		// Every change of a value holder, for callers that name the value type.
		public static IObservable<EventPattern<PropertyChangedEventArgs>> Changed<T>(NotifyValue<T> value)
		{
			return Changed((INotifyPropertyChanged)value);
		}
	}
}
