/*
 * A content control whose open state, held in the IsOpen dependency property, captures the mouse
 * for the control's subtree while true. A mouse-down outside that subtree then closes it, and
 * setting the property false releases the capture.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DrateMex.Net.Client.Controls
{
	public class PopupButton : ContentControl
	{
		public static DependencyProperty ButtonContentProperty;
		public static DependencyProperty IsOpenProperty;

		static PopupButton()
		{
			ButtonContentProperty = DependencyProperty.RegisterAttached(nameof(ButtonContent),
				typeof(object),
				typeof(PopupButton),
				new PropertyMetadata());
			IsOpenProperty = DependencyProperty.RegisterAttached("IsOpen",
				typeof(bool),
				typeof(PopupButton),
				new PropertyMetadata((object) false, IsOpenChanged));
			// Registered with handledEventsToo true so the check runs even when inner content
			// handled the click; under subtree capture a click outside arrives with the button
			// itself as its source, which OnMouseButtonDown tests.
			EventManager.RegisterClassHandler(typeof(PopupButton), Mouse.MouseDownEvent, new MouseButtonEventHandler(OnMouseButtonDown), true);
		}

		public PopupButton()
		{
			Mouse.AddPreviewMouseDownOutsideCapturedElementHandler(this, OnMouseDownOutsideCapturedElement);
		}

		public string ButtonContent
		{
			get { return (string) GetValue(ButtonContentProperty); }
			set { SetValue(ButtonContentProperty, value); }
		}

		public bool IsOpened
		{
			get { return (bool) GetValue(IsOpenProperty); }
			set { SetValue(IsOpenProperty, value); }
		}

		private static void OnMouseButtonDown(object sender, MouseButtonEventArgs e)
		{
			var p = (PopupButton) sender;
			if (ReferenceEquals(Mouse.Captured, p) && ReferenceEquals(e.OriginalSource, p))
				p.Close();
		}

		public void Close()
		{
			if (IsOpened)
				IsOpened = false;
		}

		private void OnMouseDownOutsideCapturedElement(object sender, MouseButtonEventArgs e)
		{
			Close();
		}

		private static void IsOpenChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
		{
			if ((bool) args.NewValue) {
				// SubTree capture still lets elements inside the button receive their own clicks.
				Mouse.Capture((IInputElement) sender, CaptureMode.SubTree);
			}
			else {
				Mouse.Capture(null);
			}
		}
	}
}
