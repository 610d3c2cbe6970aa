/*
 * Counts nested busy operations and exposes whether any is running, as a property and as an
 * observable bool stream.
 */
using System;
using System.ComponentModel;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.ViewModels
{
	public class AsyncOperationIndicator : BaseNotify, IObservable<bool>
	{
		private int _level;

		public AsyncOperationIndicator()
		{
		}

		public bool Value => _level > 0;

		public int Level
		{
			get => _level;
			set
			{
				// Clamping keeps surplus decrements from leaving Value false after the next
				// increment.
				if (value < 0) {
					value = 0;
				}
				// Going from 1 to 2 also re-raises Value, pushing true again.
				if (OnPropertyChanged(ref _level, value, nameof(Level))) {
					OnPropertyChanged(nameof(Value));
				}
			}
		}

		public static implicit operator bool(AsyncOperationIndicator value)
		{
			return value._level > 0;
		}

		public IDisposable Subscribe(IObserver<bool> observer)
		{
			// Subscribers get the current Value first, then each later change.
			return Observable
				.FromEventPattern<PropertyChangedEventArgs>(this, nameof(PropertyChanged))
				.Where(e => e.EventArgs.PropertyName == nameof(Value))
				.Select(e => ((AsyncOperationIndicator)e.Sender).Value)
				.Merge(Observable.Return(Value))
				.Subscribe(observer);
		}
	}
}
