// Stand-in for Caliburn.Micro 1.x (not served by NuGet): only the members DrateMex.Net calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Caliburn.Micro
{
	/// <summary>
	/// How an element type takes part in name conventions: the property a model property binds
	/// to, and the event that runs a model method of the element's name.
	/// </summary>
	public class ElementConvention
	{
		public Type ElementType;
		public DependencyProperty BindableProperty;
		public string EventName;
		/// <summary>
		/// Binds the element to the path; returns false when it does not apply. Replaceable.
		/// </summary>
		public Func<Type, string, PropertyInfo, FrameworkElement, ElementConvention, bool> ApplyBinding;
	}

	public static class ConventionManager
	{
		private static readonly Dictionary<Type, ElementConvention> conventions = new Dictionary<Type, ElementConvention>();

		/// <summary>
		/// Turns the path of a bound model property into the path the element binds to; the
		/// application can point value holders at their value. Also used for Can guards.
		/// </summary>
		public static Func<PropertyInfo, string, string> ValuePath = (property, path) => path;

		/// <summary>
		/// A path part that a type lacks, as the path to bind in its place (or null); the
		/// application can look through value holders ("Name" on a holder gives "Value.Name").
		/// </summary>
		public static Func<Type, string, string> MissingPart = (type, name) => null;

		public static Func<string, string> Singularize = name => name.EndsWith("ies") ? name.Substring(0, name.Length - 3) + "y"
			: name.EndsWith("s") ? name.Substring(0, name.Length - 1) : name;

		static ConventionManager()
		{
			AddElementConvention<FrameworkElement>(FrameworkElement.DataContextProperty, "Loaded");
			AddElementConvention<ContentControl>(ContentControl.ContentProperty, "Loaded").ApplyBinding = (viewModelType, path, property, element, convention) => {
				var type = ValueProperty(property, path).PropertyType;
				if (type.IsValueType || type == typeof(string))
					return SetBinding(viewModelType, path, property, element, convention);
				element.SetBinding(View.ModelProperty, new Binding(ValuePath(property, path)));
				return true;
			};
			AddElementConvention<TextBlock>(TextBlock.TextProperty, "Loaded");
			AddElementConvention<TextBox>(TextBox.TextProperty, "TextChanged");
			AddElementConvention<ButtonBase>(ContentControl.ContentProperty, "Click");
			AddElementConvention<ToggleButton>(ToggleButton.IsCheckedProperty, "Click");
			AddElementConvention<ItemsControl>(ItemsControl.ItemsSourceProperty, "Loaded");
			AddElementConvention<MenuItem>(ItemsControl.ItemsSourceProperty, "Click");
			AddElementConvention<Selector>(ItemsControl.ItemsSourceProperty, "SelectionChanged").ApplyBinding = (viewModelType, path, property, element, convention) => {
				if (!SetBinding(viewModelType, path, property, element, convention))
					return false;
				BindSelection(viewModelType, path, (Selector)element);
				return true;
			};
			AddElementConvention<DatePicker>(DatePicker.SelectedDateProperty, "SelectedDateChanged");
			AddElementConvention<ProgressBar>(RangeBase.ValueProperty, "Loaded");
		}

		public static ElementConvention AddElementConvention<T>(DependencyProperty bindableProperty, string eventName)
		{
			var convention = new ElementConvention {
				ElementType = typeof(T),
				BindableProperty = bindableProperty,
				EventName = eventName,
				ApplyBinding = SetBinding
			};
			conventions[typeof(T)] = convention;
			return convention;
		}

		public static ElementConvention GetElementConvention(Type elementType)
		{
			for (var type = elementType; type != null; type = type.BaseType)
				if (conventions.TryGetValue(type, out var convention))
					return convention;
			return null;
		}

		/// <summary>
		/// Binds the convention's property unless the XAML binds it already; two-way where the
		/// bound member has a public setter.
		/// </summary>
		public static bool SetBinding(Type viewModelType, string path, PropertyInfo property, FrameworkElement element, ElementConvention convention)
		{
			var target = convention.BindableProperty;
			if (target == null || element.GetBindingExpression(target) != null)
				return false;
			var binding = new Binding(ValuePath(property, path));
			if (ValueProperty(property, path).GetSetMethod() != null && !target.ReadOnly)
				binding.Mode = BindingMode.TwoWay;
			if (element is TextBox)
				binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
			element.SetBinding(target, binding);
			return true;
		}

		/// <summary>
		/// The member that the value path of the property ends at (a holder's value).
		/// </summary>
		private static PropertyInfo ValueProperty(PropertyInfo property, string path)
		{
			var rest = ValuePath(property, path).Substring(path.Length).TrimStart('.');
			return rest.Length == 0 ? property : ViewModelBinder.GetPropertyByPath(property.PropertyType, rest);
		}

		/// <summary>
		/// Items bind their selection to CurrentItem, SelectedItem or ActiveItem (singular name).
		/// </summary>
		private static void BindSelection(Type viewModelType, string path, Selector selector)
		{
			if (selector.GetBindingExpression(Selector.SelectedItemProperty) != null)
				return;
			var singular = Singularize(path.Split('.').Last());
			var prefix = path.Contains('.') ? path.Substring(0, path.LastIndexOf('.') + 1) : "";
			foreach (var name in new[] { "Current" + singular, "Selected" + singular, "Active" + singular }) {
				var property = ViewModelBinder.GetPropertyByPath(viewModelType, prefix + name);
				if (property == null)
					continue;
				selector.SetBinding(Selector.SelectedItemProperty, new Binding(ValuePath(property, prefix + name)) { Mode = BindingMode.TwoWay });
				return;
			}
		}
	}

	/// <summary>
	/// Binds a view to its model: sets the data context, attaches the model's methods and
	/// properties to the elements named after them (Doc_Name means Doc.Name) and tells the model.
	/// </summary>
	public static class ViewModelBinder
	{
		private static readonly DependencyProperty ConventionsAppliedProperty =
			DependencyProperty.RegisterAttached("ConventionsApplied", typeof(object), typeof(ViewModelBinder), new PropertyMetadata(null));

		public static void Bind(object viewModel, DependencyObject view, object context)
		{
			if (view is FrameworkElement element)
				element.DataContext = viewModel;
			Message.SetTarget(view, viewModel);
			var attached = view;
			if (view is Window window && (bool)window.GetValue(View.IsGeneratedProperty) && window.Content is DependencyObject content)
				attached = content;
			// The conventions apply to the model's view, not to the window generated around it.
			if (attached is FrameworkElement root && root.GetValue(ConventionsAppliedProperty) != viewModel) {
				root.SetValue(ConventionsAppliedProperty, viewModel);
				ApplyConventions(viewModel.GetType(), root);
			}
			(viewModel as IViewAware)?.AttachView(attached, context);
		}

		private static void ApplyConventions(Type viewModelType, FrameworkElement view)
		{
			foreach (var element in NamedElements(view)) {
				var convention = ConventionManager.GetElementConvention(element.GetType());
				if (convention == null)
					continue;
				if (!element.Name.Contains('_') && Message.HasMethod(viewModelType, element.Name)) {
					if (string.IsNullOrEmpty(Message.GetAttach(element)))
						Message.SetAttach(element, $"[Event {convention.EventName}] = [Action {element.Name}]");
					continue;
				}
				var path = element.Name.Replace('_', '.');
				var property = GetPropertyByPath(viewModelType, ref path);
				if (property != null)
					convention.ApplyBinding(viewModelType, path, property, element, convention);
			}
		}

		/// <summary>
		/// The named elements of a view, not entering nested user controls or model scopes.
		/// </summary>
		private static IEnumerable<FrameworkElement> NamedElements(FrameworkElement root)
		{
			var queue = new Queue<object>();
			queue.Enqueue(root);
			while (queue.Count > 0) {
				var current = queue.Dequeue();
				if (current is FrameworkElement element) {
					if (!string.IsNullOrEmpty(element.Name) && element != root)
						yield return element;
					if (element != root && (element is UserControl || element.ReadLocalValue(Caliburn.Micro.Bind.ModelProperty) != DependencyProperty.UnsetValue))
						continue;
				}
				if (current is DependencyObject d)
					foreach (var child in LogicalTreeHelper.GetChildren(d))
						queue.Enqueue(child);
			}
		}

		internal static PropertyInfo GetPropertyByPath(Type type, string path)
		{
			return GetPropertyByPath(type, ref path);
		}

		/// <summary>
		/// The property the path names; a part that a type lacks is looked up through
		/// ConventionManager.MissingPart, and the path becomes the one to bind.
		/// </summary>
		internal static PropertyInfo GetPropertyByPath(Type type, ref string path)
		{
			PropertyInfo property = null;
			var bound = new List<string>();
			foreach (var name in path.Split('.')) {
				var parts = Property(type, name) != null ? name : ConventionManager.MissingPart(type, name);
				if (parts == null)
					return null;
				foreach (var part in parts.Split('.')) {
					property = Property(type, part);
					if (property == null)
						return null;
					type = property.PropertyType;
					bound.Add(part);
				}
			}
			path = string.Join(".", bound);
			return property;
		}

		// A property hidden by a "new" one of another type is found on both types: the most derived declaration counts.
		private static PropertyInfo Property(Type type, string name)
		{
			for (; type != null; type = type.BaseType) {
				var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
				if (property != null)
					return property;
			}
			return null;
		}
	}

	/// <summary>
	/// Bind.Model binds a model to an element and its named children (setting DataContext).
	/// </summary>
	public static class Bind
	{
		public static readonly DependencyProperty ModelProperty =
			DependencyProperty.RegisterAttached("Model", typeof(object), typeof(Bind), new PropertyMetadata(null, OnModelChanged));

		public static object GetModel(DependencyObject d) => d.GetValue(ModelProperty);
		public static void SetModel(DependencyObject d, object value) => d.SetValue(ModelProperty, value);

		private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (e.NewValue == null || e.NewValue == e.OldValue)
				return;
			if (d is FrameworkElement element && !element.IsLoaded && element.Parent == null) {
				// Named children exist once the XAML is loaded, so conventions wait for it.
				RoutedEventHandler handler = null;
				handler = (s, a) => {
					element.Loaded -= handler;
					ViewModelBinder.Bind(e.NewValue, d, null);
				};
				element.Loaded += handler;
				return;
			}
			ViewModelBinder.Bind(e.NewValue, d, null);
		}
	}
}
