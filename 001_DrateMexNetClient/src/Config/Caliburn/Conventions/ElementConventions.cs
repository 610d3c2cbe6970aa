using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using Caliburn.Micro;

namespace DrateMex.Net.Client.Config.Caliburn.Conventions
{
	// What the program's names imply for its elements: a selector named after an enum property lists the
	// enum's descriptions and sets the property; a grid named Items puts its selected rows into SelectedItems;
	// a ComboBox2 named Products takes its typed text into ProductTerm; a PasswordBox sets its property; a
	// ContentControl over a list of ISelectable (the address filter) shows it as a PopupSelector; the selection of
	// GoodsAddresses is CurrentGoodsAddress, of Bonuses CurrentBonus.
	public static class ElementConventions
	{
		// The model's value for an element whose own property can't be bound (a password, the selected rows).
		private static readonly DependencyProperty ValueProperty =
			DependencyProperty.RegisterAttached("Value", typeof(object), typeof(ElementConventions), new PropertyMetadata(null));

		public static void Register()
		{
			var singularize = ConventionManager.Singularize;
			ConventionManager.Singularize = name => name.EndsWith("sses") || name.EndsWith("uses")
				? name.Substring(0, name.Length - 2) : singularize(name);
			var content = ConventionManager.GetElementConvention(typeof(ContentControl));
			var bindContent = content.ApplyBinding;
			content.ApplyBinding = (viewModelType, path, property, element, convention) => {
				if (!typeof(IEnumerable<ISelectable>).IsAssignableFrom(ValueType(property)))
					return bindContent(viewModelType, path, property, element, convention);
				var popup = new PopupSelector();
				popup.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(ConventionManager.ValuePath(property, path)));
				((ContentControl)element).Content = popup;
				return true;
			};
			var selector = ConventionManager.GetElementConvention(typeof(Selector));
			var bindItems = selector.ApplyBinding;
			selector.ApplyBinding = (viewModelType, path, property, element, convention) => {
				var type = ValueType(property);
				type = Nullable.GetUnderlyingType(type) ?? type;
				if (type.IsEnum)
					return BindEnum((Selector)element, type, ConventionManager.ValuePath(property, path));
				var bound = bindItems(viewModelType, path, property, element, convention);
				var selected = viewModelType.GetProperty("Selected" + path);
				if (element is MultiSelector grid && selected != null)
					BindSelectedItems(grid, ConventionManager.ValuePath(selected, selected.Name));
				var term = viewModelType.GetProperty(ConventionManager.Singularize(path) + "Term");
				if (element is ComboBox2 box && term != null) {
					box.IsEditable = true;
					box.SetBinding(ComboBox.TextProperty, new Binding(ConventionManager.ValuePath(term, term.Name)) {
						Mode = BindingMode.TwoWay,
						UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
					});
				}
				return bound;
			};
			ConventionManager.AddElementConvention<PasswordBox>(null, "PasswordChanged").ApplyBinding = (viewModelType, path, property, element, convention) => {
				var box = (PasswordBox)element;
				box.SetBinding(ValueProperty, new Binding(ConventionManager.ValuePath(property, path)) { Mode = BindingMode.TwoWay });
				box.PasswordChanged += (s, e) => box.SetValue(ValueProperty, box.Password);
				return true;
			};
		}

		// The type of what an element bound to the property shows: the value of a NotifyValue.
		private static Type ValueType(PropertyInfo property)
		{
			var type = property.PropertyType;
			return NotifyValueConvention.IsNotifyValue(type) ? type.GetProperty("Value").PropertyType : type;
		}

		private static bool BindEnum(Selector selector, Type type, string path)
		{
			if (selector.GetBindingExpression(Selector.SelectedValueProperty) != null)
				return false;
			selector.ItemsSource = DescriptionHelper.GetDescriptions(type);
			selector.SelectedValuePath = nameof(ValueDescription.Value);
			selector.SetBinding(Selector.SelectedValueProperty, new Binding(path) { Mode = BindingMode.TwoWay });
			return true;
		}

		// The model's list is refilled with the grid's selected rows on every change of the selection.
		private static void BindSelectedItems(MultiSelector grid, string path)
		{
			grid.SetBinding(ValueProperty, new Binding(path));
			grid.SelectionChanged += (s, e) => {
				if (!(grid.GetValue(ValueProperty) is IList list))
					return;
				list.Clear();
				foreach (var item in grid.SelectedItems)
					if (item != CollectionView.NewItemPlaceholder)
						list.Add(item);
			};
		}
	}
}
