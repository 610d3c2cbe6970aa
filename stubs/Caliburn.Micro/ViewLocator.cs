// Stand-in for Caliburn.Micro 1.x (not served by NuGet): only the members DrateMex.Net calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Caliburn.Micro
{
	/// <summary>
	/// Finds the view of a model by name: ViewModels.XViewModel or ViewModels.X gives Views.XView,
	/// then Views.X; a model outside a ViewModels namespace gives XView beside it.
	/// </summary>
	public static class ViewLocator
	{
		/// <summary>
		/// Assemblies searched for views besides the model's own; the bootstrapper fills it.
		/// </summary>
		public static readonly List<Assembly> Assemblies = new List<Assembly>();

		public static Func<Type, DependencyObject, object, Type> LocateTypeForModelType = (modelType, displayLocation, context) => {
			var name = modelType.FullName;
			var tick = name.IndexOf('`');
			if (tick > 0)
				name = name.Substring(0, tick);
			if (name.EndsWith("ViewModel"))
				name = name.Substring(0, name.Length - "ViewModel".Length);
			var candidates = new List<string>();
			if (name.Contains(".ViewModels.")) {
				var viewName = name.Replace(".ViewModels.", ".Views.");
				candidates.Add(viewName + "View");
				candidates.Add(viewName);
			}
			candidates.Add(name + "View");
			var assemblies = new[] { modelType.Assembly }.Concat(Assemblies).Distinct().ToArray();
			return candidates
				.SelectMany(x => assemblies.Select(a => a.GetType(x)))
				.FirstOrDefault(x => x != null && !x.IsAbstract && typeof(UIElement).IsAssignableFrom(x));
		};

		public static Func<Type, DependencyObject, object, UIElement> LocateForModelType = (modelType, displayLocation, context) => {
			var viewType = LocateTypeForModelType(modelType, displayLocation, context);
			if (viewType == null)
				return new TextBlock { Text = $"Cannot find view for {modelType}." };
			var view = (UIElement)Activator.CreateInstance(viewType);
			// A code-behind that does not load its XAML in the constructor gets it loaded here; the
			// generated method ignores a second call.
			viewType.GetMethod("InitializeComponent", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null)?.Invoke(view, null);
			return view;
		};

		/// <summary>
		/// Reuses the view the model gives (its own or a cached one that is not placed elsewhere),
		/// else creates one from the model's type.
		/// </summary>
		public static Func<object, DependencyObject, object, UIElement> LocateForModel = (model, displayLocation, context) => {
			if (model is IViewAware aware && aware.GetView(context) is UIElement view
				&& !(view is Window) && (!(view is FrameworkElement element) || element.Parent == null))
				return view;
			return LocateForModelType(model.GetType(), displayLocation, context);
		};
	}

	/// <summary>
	/// Attached properties that compose a model's view inside a host element.
	/// </summary>
	public static class View
	{
		public static readonly DependencyProperty IsGeneratedProperty =
			DependencyProperty.RegisterAttached("IsGenerated", typeof(bool), typeof(View), new PropertyMetadata(false));

		public static readonly DependencyProperty ModelProperty =
			DependencyProperty.RegisterAttached("Model", typeof(object), typeof(View), new PropertyMetadata(null, OnModelChanged));

		public static object GetModel(DependencyObject d) => d.GetValue(ModelProperty);
		public static void SetModel(DependencyObject d, object value) => d.SetValue(ModelProperty, value);

		private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (!(d is ContentControl host))
				return;
			var model = GetModel(d);
			if (model == null) {
				host.Content = null;
				return;
			}
			var view = ViewLocator.LocateForModel(model, host, null);
			ViewModelBinder.Bind(model, view, null);
			host.Content = view;
		}
	}
}
