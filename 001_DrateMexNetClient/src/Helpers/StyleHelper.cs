using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using DrateMex.Net.Client.Controls;

namespace DrateMex.Net.Client.Helpers
{
	// Row highlighting declared by [Style] on the bool properties of a row model. For the style name N (StyleAttribute.Name,
	// else the property name) the resources are searched for "<context>N", "<TypeName>N", then "N"; the resource is a Brush
	// (the background) or a Style (its setters). Rows whose property is true get it; a [Style("Column")] limits it to the
	// cells of the columns bound to that path. A higher Priority wins. A style with a Description gets a label
	// "<N>LegendItem" in the LegendPanel of the legend.
	public static class StyleHelper
	{
		public static void ApplyStyles(Type type, DataGrid grid, ResourceDictionary resources, Panel legend = null, string context = null)
		{
			var styles = type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
				.SelectMany(p => p.GetCustomAttributes<StyleAttribute>(true).Select(a => (property: p, attribute: a)))
				.Select(x => (x.property, x.attribute, name: x.attribute.Name ?? x.property.Name))
				.Select(x => (x.property, x.attribute, x.name, setters: GetSetters(resources, context, type, x.name)))
				.Where(x => x.setters.Length > 0)
				.ToArray();
			if (styles.Length == 0)
				return;

			var rowTriggers = new List<DataTrigger>();
			var cellTriggers = new Dictionary<DataGridColumn, List<DataTrigger>>();
			foreach (var style in styles.OrderBy(x => x.attribute.Priority)) {
				if (style.attribute.Columns.Length == 0) {
					rowTriggers.Add(Trigger(style.property, style.setters));
					continue;
				}
				foreach (var column in grid.Columns.Where(c => style.attribute.Columns.Contains(GetPath(c)))) {
					if (!cellTriggers.ContainsKey(column))
						cellTriggers[column] = new List<DataTrigger>();
					cellTriggers[column].Add(Trigger(style.property, style.setters));
				}
			}
			if (rowTriggers.Count > 0)
				grid.RowStyle = Extend(typeof(DataGridRow), grid.RowStyle ?? resources[typeof(DataGridRow)] as Style, rowTriggers);
			foreach (var pair in cellTriggers)
				pair.Key.CellStyle = Extend(typeof(DataGridCell), pair.Key.CellStyle ?? grid.CellStyle, pair.Value);

			if (legend == null)
				return;
			var panel = legend.Children.OfType<LegendPanel>().FirstOrDefault();
			if (panel == null) {
				panel = new LegendPanel();
				legend.Children.Add(panel);
			}
			foreach (var style in styles.Where(x => x.attribute.Description != null)) {
				var name = style.name + "LegendItem";
				if (panel.Children.OfType<Label>().Any(x => x.Name == name))
					continue;
				var label = new Label { Name = name, Content = style.attribute.Description };
				foreach (var setter in style.setters.Where(x => x.Property.OwnerType.IsAssignableFrom(typeof(Label))))
					label.SetValue(setter.Property, setter.Value);
				panel.Children.Add(label);
			}
		}

		private static Setter[] GetSetters(ResourceDictionary resources, string context, Type type, string name)
		{
			var keys = new[] { context + name, type.Name + name, name };
			var resource = keys.Where(x => resources.Contains(x)).Select(x => resources[x]).FirstOrDefault();
			if (resource is Brush brush)
				return new[] { new Setter(Control.BackgroundProperty, brush) };
			if (resource is Style style)
				return style.Setters.OfType<Setter>().Select(x => new Setter(x.Property, x.Value)).ToArray();
			return new Setter[0];
		}

		private static DataTrigger Trigger(PropertyInfo property, Setter[] setters)
		{
			var trigger = new DataTrigger { Binding = new Binding(property.Name), Value = true };
			setters.Each(x => trigger.Setters.Add(new Setter(x.Property, x.Value)));
			return trigger;
		}

		private static Style Extend(Type targetType, Style basedOn, IEnumerable<DataTrigger> triggers)
		{
			var style = new Style(targetType, basedOn);
			triggers.Each(x => style.Triggers.Add(x));
			return style;
		}

		private static string GetPath(DataGridColumn column)
		{
			return ((column as DataGridBoundColumn)?.Binding as Binding)?.Path?.Path ?? column.SortMemberPath;
		}
	}
}
