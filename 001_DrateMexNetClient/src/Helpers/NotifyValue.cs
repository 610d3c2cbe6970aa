using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reactive.Disposables;

namespace DrateMex.Net.Client.Helpers
{
	// A bindable value: subscribers get the current value, then every change; as an observer it takes the values it is given.
	public class NotifyValue<T> : BaseNotify, IObservable<T>, IObserver<T>
	{
		private T _value;

		public NotifyValue()
		{
		}

		public NotifyValue(T value)
		{
			_value = value;
		}

		public T Value
		{
			get => _value;
			set => OnPropertyChanged(ref _value, value);
		}

		// A value type's default (0, false) counts as no value, as a null does.
		public bool HasValue => !EqualityComparer<T>.Default.Equals(_value, default);

		// Announces Value again, so bindings and subscribers see it even when it is the same object.
		public void Refresh()
		{
			OnPropertyChanged(nameof(Value));
		}

		public IDisposable Subscribe(IObserver<T> observer)
		{
			PropertyChangedEventHandler handler = (s, e) => {
				if (e.PropertyName == nameof(Value))
					observer.OnNext(_value);
			};
			PropertyChanged += handler;
			observer.OnNext(_value);
			return Disposable.Create(() => PropertyChanged -= handler);
		}

		void IObserver<T>.OnNext(T value)
		{
			Value = value;
		}

		// The source's errors are handled by the source (RxQuery and the like); the value stays as it was.
		void IObserver<T>.OnError(Exception error)
		{
		}

		void IObserver<T>.OnCompleted()
		{
		}

		public static implicit operator T(NotifyValue<T> value)
		{
			return value.Value;
		}

		public override string ToString()
		{
			return _value?.ToString();
		}
	}
}
