/*
 * Builds a settings form at runtime, whenever the data context changes. Each property listed in
 * the SimpleSettings model's Properties gets one grid row with a label and an editor bound to the
 * model's Target. The editor is a date picker for DateTime, a combo box for enums, and a text box
 * for anything else.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using DrateMex.Net.Client;
using DrateMex.Net.Client.Views.Dialogs;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.Helpers;
using Binding = System.Windows.Data.Binding;

namespace DrateMex.Net.Client.Views.Dialogs
{
	public partial class SimpleSettingsView : UserControl
	{

		public SimpleSettings Model => DataContext as SimpleSettings;

		public SimpleSettingsView()
		{
			InitializeComponent();
			DataContextChanged += SimpleSettingsView_DataContextChanged;
		}

		private void SimpleSettingsView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Every binding below uses just a property name, so it resolves against Target rather
			// than the settings object.
			Data.DataContext = Model.Target;
			for(var i = 0; i < Model.Properties.Length; i++) {
				Data.RowDefinitions.Add(new RowDefinition());
				var pair = Model.Properties[i];
				// The first entry of Item2 is cast to DisplayAttribute, and its Name becomes the
				// label text.
				var label = new Label {
					Content = ((DisplayAttribute)pair.Item2[0]).Name
				};
				label.SetValue(Grid.RowProperty, i);
				label.SetValue(Grid.ColumnProperty, 0);

				Data.Children.Add(label);
				UIElement control;
				DependencyProperty dependencyProperty = null;

				var type = pair.Item1.PropertyType;
				if (type == typeof(DateTime)) {
					control = new DatePicker();
					dependencyProperty = DatePicker.SelectedDateProperty;
				}
				else if (type.IsEnum) {
					control = new ComboBox();
					// The options come from the enum's descriptions and are shown by their Name.
					// The same list is passed to the converter as its parameter.
					var options = DescriptionHelper.GetDescriptions(type);
					control.SetValue(ComboBox.DisplayMemberPathProperty, "Name");
					control.SetValue(ComboBox.ItemsSourceProperty, options);
					var binding = new Binding(pair.Item1.Name) {
						Converter = new ComboBoxSelectedItemConverter(),
						ConverterParameter = options
					};
					BindingOperations.SetBinding(control, Selector.SelectedItemProperty, binding);
				} else {
					control = new TextBox {
						MinWidth = 100,
						VerticalAlignment = VerticalAlignment.Top
					};
					dependencyProperty = TextBox.TextProperty;
				}

				// The enum branch leaves this null because it has already bound SelectedItem. Any
				// entry in Item3 adds MoneyConverter to the binding.
				if (dependencyProperty != null) {
					var textBoxTextBinding = new Binding(pair.Item1.Name);
					if (pair.Item3.Count() > 0)
						textBoxTextBinding.Converter = new MoneyConverter();
					BindingOperations.SetBinding(control, dependencyProperty, textBoxTextBinding);
				}
				// Column 0 holds the label and column 1 the editor, both in row i.
				control.SetValue(Grid.RowProperty, i);
				control.SetValue(Grid.ColumnProperty, 1);
				Data.Children.Add(control);
			}
		}
	}
}
