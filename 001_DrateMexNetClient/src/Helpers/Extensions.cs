/*
 * Extension methods for the view models: iteration and collection helpers, feeding observables
 * into NotifyValue holders for the life of a screen, subscriptions that log their handler's
 * errors, reflective creation of value-holder members, and chained Style setters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace DrateMex.Net.Client.Helpers
{
	public static class Extensions
	{
		public static void Each<T>(this IEnumerable<T> items, Action<T> action)
		{
			foreach (var item in items)
				action(item);
		}

		public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> items)
		{
			return new ObservableCollection<T>(items);
		}

		// Follows the observable until the screen closes.
		public static NotifyValue<T> ToValue<T>(this IObservable<T> observable, CancellationDisposable cancellation)
		{
			var value = new NotifyValue<T>();
			// The holder receives the values as the observer. Cancelling the token, for example by
			// disposing the CancellationDisposable, ends the subscription. If the token is already
			// cancelled, Register disposes it at once.
			var subscription = observable.Subscribe(value);
			cancellation.Token.Register(subscription.Dispose);
			return value;
		}

		// Like Subscribe, but an exception thrown by the handler is logged instead of ending the subscription.
		public static IDisposable CatchSubscribe<T>(this IObservable<T> observable, Action<T> action)
		{
			return observable.Subscribe(x => {
				try {
					action(x);
				}
				catch (Exception e) {
					Util.Log.Error("Ошибка при обработке события", e);
				}
			});
		}

		public static IDisposable CatchSubscribe<T>(this IObservable<T> observable, Func<T, Task> action)
		{
			return observable.CatchSubscribe(x => {
				// The overload above catches an exception thrown before the task is returned.
				// LogResult logs a failure of the returned task.
				action(x).LogResult();
			});
		}

		// Creates every NotifyValue<> and ReactiveCollection<> field and property of the object that is still null.
		public static void InitFields(this object value)
		{
			var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			// Each type up the chain is queried with DeclaredOnly, because querying the derived
			// type does not return private fields of base classes.
			for (var type = value.GetType(); type != null; type = type.BaseType) {
				foreach (var field in type.GetFields(flags | BindingFlags.DeclaredOnly)) {
					// Members that are already set are kept. New ones come from the parameterless
					// constructor.
					if (IsInitField(field.FieldType) && field.GetValue(value) == null)
						field.SetValue(value, Activator.CreateInstance(field.FieldType));
				}
				// Auto-properties are covered by their backing fields; this catches properties with other setters.
				foreach (var property in type.GetProperties(flags | BindingFlags.DeclaredOnly)) {
					if (IsInitField(property.PropertyType) && property.CanRead && property.CanWrite
						&& property.GetIndexParameters().Length == 0 && property.GetValue(value) == null)
						property.SetValue(value, Activator.CreateInstance(property.PropertyType));
				}
			}
		}

		private static bool IsInitField(Type type)
		{
			// Only constructed forms of these two generic definitions match. Subclasses of them do
			// not.
			var generic = type.IsGenericType ? type.GetGenericTypeDefinition() : null;
			return generic == typeof(NotifyValue<>) || generic == typeof(ReactiveUI.ReactiveCollection<>);
		}

		public static Style Set(this Style style, DependencyProperty property, object value)
		{
			// Returns the same style so that calls can be chained.
			style.Setters.Add(new Setter(property, value));
			return style;
		}
	}
}
