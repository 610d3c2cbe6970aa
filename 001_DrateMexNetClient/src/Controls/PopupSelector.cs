/*
 * Presents a multi-value filter over ISelectable items as a toggle button plus a popup of check
 * boxes, one per item. The constructor sets a static control template and item template that every
 * instance shares. Each check box binds to the item's IsSelected, and its label is the item's
 * Text. OnItemsChanged subscribes to PropertyChanged of every item, so ButtonContent is recomputed
 * both when the item list changes and when a box is ticked in the popup.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;

namespace DrateMex.Net.Client.Controls
{
	public interface ISelectable : INotifyPropertyChanged
	{
		string Name { get; }
		bool IsSelected { get; set; }
	}

	/// <summary>
	/// Filter of several values: a button naming what is selected, which opens a list of check
	/// boxes over the ISelectable items.
	/// </summary>
	public class PopupSelector : ItemsControl
	{
		/// <summary>
		/// The toggle button and the popup both bind to IsOpen two-way. Because the popup has
		/// StaysOpen false, a click outside closes it, which clears IsOpen and unchecks the button.
		/// </summary>
		public static readonly DependencyProperty IsOpenProperty =
			DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(PopupSelector));

		/// <summary>
		/// The key is private, so only UpdateButtonContent can write the caption. The default "Все"
		/// shows until the first item change recomputes it.
		/// </summary>
		private static readonly DependencyPropertyKey ButtonContentPropertyKey =
			DependencyProperty.RegisterReadOnly(nameof(ButtonContent), typeof(string), typeof(PopupSelector),
				new PropertyMetadata("Все"));

		public static readonly DependencyProperty ButtonContentProperty = ButtonContentPropertyKey.DependencyProperty;

		/// <summary>
		/// The template is parsed once per type. The ItemsPresenter inside the popup is where the
		/// check boxes of the items appear.
		/// </summary>
		private static readonly ControlTemplate template = (ControlTemplate)XamlReader.Parse(@"
<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>
	<Grid>
		<ToggleButton x:Name='Button' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
			IsChecked='{Binding IsOpen, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}'
			Content='{Binding ButtonContent, RelativeSource={RelativeSource TemplatedParent}}'
			HorizontalContentAlignment='Left' MinWidth='100' />
		<Popup IsOpen='{Binding IsOpen, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}'
			PlacementTarget='{Binding ElementName=Button}' StaysOpen='False'>
			<Border BorderThickness='1' BorderBrush='Gray' Background='White'>
				<ScrollViewer MaxHeight='400' VerticalScrollBarVisibility='Auto'>
					<ItemsPresenter Margin='4' />
				</ScrollViewer>
			</Border>
		</Popup>
	</Grid>
</ControlTemplate>");

		private static readonly DataTemplate itemTemplate = CreateItemTemplate();

		private static DataTemplate CreateItemTemplate()
		{
			var box = new FrameworkElementFactory(typeof(CheckBox));
			box.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(ISelectable.IsSelected)));
			// A binding with no path hands the item itself to TextConverter, so the check box
			// content is the name worked out by Text, not the item's ToString.
			box.SetBinding(ContentControl.ContentProperty, new Binding { Converter = new TextConverter() });
			box.SetValue(MarginProperty, new Thickness(2));
			return new DataTemplate { VisualTree = box };
		}

		/// <summary>
		/// What an item is called: its Name, else the Name or FullName of the value it holds, else that value's text.
		/// </summary>
		private static string Text(ISelectable selectable)
		{
			if (selectable.Name != null)
				return selectable.Name;
			// The value is read by reflection from a property named "Item", if the item's type has
			// one. Without it, item and type are null and the method returns null.
			var item = selectable.GetType().GetProperty("Item")?.GetValue(selectable);
			var type = item?.GetType();
			return (type?.GetProperty("Name")?.GetValue(item) ?? type?.GetProperty("FullName")?.GetValue(item) ?? item)?.ToString();
		}

		private class TextConverter : IValueConverter
		{
			public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
				=> value is ISelectable selectable ? Text(selectable) : value;

			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
				=> throw new NotSupportedException();
		}

		public PopupSelector()
		{
			Template = template;
			ItemTemplate = itemTemplate;
			Focusable = false;
		}

		public bool IsOpen
		{
			get { return (bool)GetValue(IsOpenProperty); }
			set { SetValue(IsOpenProperty, value); }
		}

		/// <summary>
		/// "Все" when every item is selected, else the names of the selected ones.
		/// </summary>
		public string ButtonContent => (string)GetValue(ButtonContentProperty);

		protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
		{
			base.OnItemsChanged(e);
			// On a reset the old items are gone from Items: a handler never stays twice on an item.
			if (e.OldItems != null)
				foreach (var item in e.OldItems.OfType<ISelectable>())
					item.PropertyChanged -= ItemChanged;
			// Removing the handler before adding it keeps exactly one subscription on items that
			// survive the change, even though this runs for every item on each change.
			foreach (var item in Items.OfType<ISelectable>()) {
				item.PropertyChanged -= ItemChanged;
				item.PropertyChanged += ItemChanged;
			}
			UpdateButtonContent();
		}

		protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
		{
			// Items of the old source are unsubscribed before the base switches sources, so they
			// stop moving the caption. The new items are subscribed in OnItemsChanged.
			if (oldValue != null)
				foreach (var item in oldValue.OfType<ISelectable>())
					item.PropertyChanged -= ItemChanged;
			base.OnItemsSourceChanged(oldValue, newValue);
		}

		private void ItemChanged(object sender, PropertyChangedEventArgs e)
		{
			// An empty property name means every property changed, which includes IsSelected.
			if (e.PropertyName == nameof(ISelectable.IsSelected) || string.IsNullOrEmpty(e.PropertyName))
				UpdateButtonContent();
		}

		private void UpdateButtonContent()
		{
			var items = Items.OfType<ISelectable>().ToArray();
			var selected = items.Where(x => x.IsSelected).ToArray();
			string text;
			// With no items, both counts are 0, so the caption is "Все". With three items and only
			// one named "A" selected, the caption is "A".
			if (selected.Length == items.Length)
				text = "Все";
			else if (selected.Length == 0)
				text = "Ничего не выбрано";
			else
				text = string.Join(", ", selected.Select(Text));
			SetValue(ButtonContentPropertyKey, text);
		}
	}
}
