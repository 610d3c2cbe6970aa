// Stand-in for Caliburn.Micro 1.x (not served by NuGet): only the members DrateMex.Net calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Expression = System.Linq.Expressions.Expression;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Caliburn.Micro
{
	/// <summary>
	/// Message.Attach: "[Event X] = [Action Method(params)]", several joined by ';', or just
	/// "Method(params)" for the element's default event. The method is looked up on the bound
	/// model (Bind.Model or the view's model) or the DataContext, from the element upwards.
	/// </summary>
	public static class Message
	{
		public static readonly DependencyProperty AttachProperty =
			DependencyProperty.RegisterAttached("Attach", typeof(string), typeof(Message), new PropertyMetadata(null, OnAttachChanged));

		private static readonly DependencyProperty TargetProperty =
			DependencyProperty.RegisterAttached("Target", typeof(object), typeof(Message), new PropertyMetadata(null));

		private static readonly DependencyProperty HandlersProperty =
			DependencyProperty.RegisterAttached("Handlers", typeof(List<Tuple<EventInfo, Delegate>>), typeof(Message), new PropertyMetadata(null));

		private static readonly Regex Trigger = new Regex(@"^\s*\[\s*Event\s+(\w+)\s*\]\s*=\s*\[\s*Action\s+(.+?)\s*\]\s*$");

		public static string GetAttach(DependencyObject d) => (string)d.GetValue(AttachProperty);
		public static void SetAttach(DependencyObject d, string value) => d.SetValue(AttachProperty, value);

		internal static void SetTarget(DependencyObject d, object target) => d.SetValue(TargetProperty, target);

		/// <summary>
		/// Splits an attach text into (event name or null, action text) pairs.
		/// </summary>
		public static IEnumerable<Tuple<string, ActionMessage>> Parse(string text)
		{
			foreach (var part in SplitTop(text ?? "", ';').Where(x => !string.IsNullOrWhiteSpace(x))) {
				var match = Trigger.Match(part);
				yield return match.Success
					? Tuple.Create(match.Groups[1].Value, new ActionMessage(match.Groups[2].Value))
					: Tuple.Create((string)null, new ActionMessage(part.Trim()));
			}
		}

		private static void OnAttachChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var handlers = (List<Tuple<EventInfo, Delegate>>)d.GetValue(HandlersProperty);
			if (handlers != null)
				foreach (var handler in handlers)
					handler.Item1.RemoveEventHandler(d, handler.Item2);
			handlers = new List<Tuple<EventInfo, Delegate>>();
			d.SetValue(HandlersProperty, handlers);
			if (!(d is FrameworkElement element))
				return;
			foreach (var pair in Parse((string)e.NewValue)) {
				var eventName = pair.Item1 ?? ConventionManager.GetElementConvention(d.GetType())?.EventName ?? "Click";
				var info = d.GetType().GetEvent(eventName);
				if (info == null)
					throw new InvalidOperationException($"{d.GetType()} has no event {eventName}.");
				var message = pair.Item2;
				var parameters = info.EventHandlerType.GetMethod("Invoke").GetParameters()
					.Select(x => Expression.Parameter(x.ParameterType)).ToArray();
				var call = Expression.Call(RunMethod, Expression.Constant(Tuple.Create(message, element)),
					Expression.Convert(parameters.Last(), typeof(object)));
				var handler = Expression.Lambda(info.EventHandlerType, call, parameters).Compile();
				info.AddEventHandler(d, handler);
				handlers.Add(Tuple.Create(info, handler));
				message.BindGuard(element);
			}
		}

		private static readonly MethodInfo RunMethod = typeof(Message).GetMethod(nameof(Run), BindingFlags.Static | BindingFlags.NonPublic);

		private static void Run(Tuple<ActionMessage, FrameworkElement> pair, object eventArgs)
		{
			pair.Item1.Invoke(pair.Item2, eventArgs);
		}

		/// <summary>
		/// The model that handles actions raised on this element: the nearest bound model or
		/// DataContext, from the element upwards, that has the method.
		/// </summary>
		internal static object FindTarget(DependencyObject source, string method, out DependencyObject view)
		{
			for (var current = source; current != null; current = Parent(current)) {
				var target = current.GetValue(TargetProperty);
				if (target != null && HasMethod(target.GetType(), method)) {
					view = current;
					return target;
				}
				var context = (current as FrameworkElement)?.DataContext ?? (current as FrameworkContentElement)?.DataContext;
				if (context != null && HasMethod(context.GetType(), method)) {
					view = current;
					return context;
				}
			}
			view = null;
			return null;
		}

		// Overloads (TryClose(), TryClose(bool?)) count as one action; Invoke picks among them.
		internal static bool HasMethod(Type type, string name)
		{
			return type.GetMethods().Any(x => x.Name == name);
		}

		private static DependencyObject Parent(DependencyObject d)
		{
			return LogicalTreeHelper.GetParent(d) ?? (d is Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : null);
		}

		internal static IEnumerable<string> SplitTop(string text, char separator)
		{
			var depth = 0;
			var start = 0;
			for (var i = 0; i < text.Length; i++) {
				var c = text[i];
				if (c == '(' || c == '[')
					depth++;
				else if (c == ')' || c == ']')
					depth--;
				else if (c == separator && depth == 0) {
					yield return text.Substring(start, i - start);
					start = i + 1;
				}
			}
			yield return text.Substring(start);
		}
	}

	/// <summary>
	/// Calls a model method with parameters ($eventArgs, $this, $source, $originalSource,
	/// $dataContext, $view, $executionContext, optionally followed by a property path, or a
	/// literal), and runs what it returns as a coroutine when that is IResult or IEnumerable of
	/// them. A Can guard (property CanMethod) enables and disables the element.
	/// </summary>
	public class ActionMessage
	{
		/// <summary>
		/// Runs a method's return value; the application can handle more kinds (tasks).
		/// </summary>
		public static Action<object, ActionExecutionContext> ProcessReturnValue = (value, context) => {
			if (value is IResult result)
				value = new[] { result };
			if (value is IEnumerable<IResult> results)
				Coroutine.BeginExecute(results.GetEnumerator(), context);
			else if (value is IEnumerator<IResult> enumerator)
				Coroutine.BeginExecute(enumerator, context);
		};

		public ActionMessage(string text)
		{
			var open = text.IndexOf('(');
			MethodName = (open < 0 ? text : text.Substring(0, open)).Trim();
			Parameters = open < 0 ? new string[0]
				: Message.SplitTop(text.Substring(open + 1, text.LastIndexOf(')') - open - 1), ',')
					.Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
		}

		public string MethodName { get; }
		public string[] Parameters { get; }

		/// <summary>
		/// Finds the target of the method from the source upwards and calls it.
		/// </summary>
		public void Invoke(FrameworkElement source, object eventArgs = null)
		{
			var target = Message.FindTarget(source, MethodName, out var view);
			if (target == null)
				throw new InvalidOperationException($"No target found for method {MethodName}.");
			var context = new ActionExecutionContext {
				Source = source,
				View = view,
				Target = target,
				Message = this,
				EventArgs = eventArgs
			};
			var methods = target.GetType().GetMethods().Where(x => x.Name == MethodName).ToArray();
			var method = methods.FirstOrDefault(x => x.GetParameters().Length == Parameters.Length) ?? methods.First();
			context.Method = method;
			var guard = target.GetType().GetProperty("Can" + MethodName);
			if (guard != null && guard.PropertyType == typeof(bool) && !(bool)guard.GetValue(target))
				return;
			var args = method.GetParameters()
				.Select((x, i) => Coerce(i < Parameters.Length ? Evaluate(Parameters[i], context) : x.DefaultValue, x.ParameterType))
				.ToArray();
			ProcessReturnValue(method.Invoke(target, args), context);
		}

		/// <summary>
		/// Binds IsEnabled to CanMethod of the target when the target has that property.
		/// </summary>
		internal void BindGuard(FrameworkElement element)
		{
			if (BindingOperations.GetBinding(element, UIElement.IsEnabledProperty) != null)
				return;
			RoutedEventHandler bind = null;
			bind = (s, e) => {
				var target = Message.FindTarget(element, MethodName, out var view);
				var guard = target?.GetType().GetProperty("Can" + MethodName);
				if (guard == null)
					return;
				element.Loaded -= bind;
				element.SetBinding(UIElement.IsEnabledProperty, new Binding(ConventionManager.ValuePath(guard, guard.Name)) { Source = target });
			};
			if (element.IsLoaded)
				bind(element, null);
			else
				element.Loaded += bind;
		}

		private static object Evaluate(string text, ActionExecutionContext context)
		{
			if (!text.StartsWith("$"))
				return text.Trim('\'', '"');
			var dot = text.IndexOf('.');
			var name = (dot < 0 ? text : text.Substring(0, dot)).ToLowerInvariant();
			object value;
			switch (name) {
				case "$eventargs": value = context.EventArgs; break;
				case "$this":
				case "$source": value = context.Source; break;
				case "$originalsource": value = (context.EventArgs as RoutedEventArgs)?.OriginalSource; break;
				case "$datacontext": value = context.Source?.DataContext; break;
				case "$view": value = context.View; break;
				case "$executioncontext": value = context; break;
				default: throw new InvalidOperationException($"Unknown parameter {text}.");
			}
			if (dot < 0)
				return value;
			foreach (var part in text.Substring(dot + 1).Split('.'))
				value = value?.GetType().GetProperty(part)?.GetValue(value);
			return value;
		}

		private static object Coerce(object value, Type type)
		{
			if (value == null || value == DBNull.Value || type.IsInstanceOfType(value))
				return value == DBNull.Value ? null : value;
			var converter = TypeDescriptor.GetConverter(Nullable.GetUnderlyingType(type) ?? type);
			if (converter.CanConvertFrom(value.GetType()))
				return converter.ConvertFrom(null, System.Globalization.CultureInfo.InvariantCulture, value);
			return Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
