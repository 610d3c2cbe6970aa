// Stand-in for Xceed.Wpf.Toolkit's TimePicker (not served by NuGet): a text box that shows the time of its Value as
// HH:mm and, when the text is committed (Enter or leaving the box), sets that time on Value's date (today if none).
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
	public class TimePicker : TextBox
	{
		private const string Format = "HH:mm";

		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
			nameof(Value), typeof(DateTime?), typeof(TimePicker),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				(d, e) => ((TimePicker) d).OnValueChanged((DateTime?) e.OldValue, (DateTime?) e.NewValue)));

		public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
			nameof(ValueChanged), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<object>), typeof(TimePicker));

		public DateTime? Value
		{
			get => (DateTime?) GetValue(ValueProperty);
			set => SetValue(ValueProperty, value);
		}

		public event RoutedPropertyChangedEventHandler<object> ValueChanged
		{
			add => AddHandler(ValueChangedEvent, value);
			remove => RemoveHandler(ValueChangedEvent, value);
		}

		private void OnValueChanged(DateTime? oldValue, DateTime? newValue)
		{
			Text = newValue?.ToString(Format, CultureInfo.CurrentCulture) ?? "";
			RaiseEvent(new RoutedPropertyChangedEventArgs<object>(oldValue, newValue, ValueChangedEvent));
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
				Commit();
			base.OnKeyDown(e);
		}

		protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			Commit();
			base.OnLostKeyboardFocus(e);
		}

		// An empty text clears Value; a text that is no time restores the shown time of Value.
		private void Commit()
		{
			if (String.IsNullOrWhiteSpace(Text)) {
				Value = null;
			}
			else if (DateTime.TryParse(Text, CultureInfo.CurrentCulture, DateTimeStyles.NoCurrentDateDefault, out var time)) {
				Value = (Value ?? DateTime.Today).Date + time.TimeOfDay;
			}
			Text = Value?.ToString(Format, CultureInfo.CurrentCulture) ?? "";
		}
	}
}
