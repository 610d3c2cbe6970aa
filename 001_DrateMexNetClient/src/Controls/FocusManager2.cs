using System.Windows;

namespace DrateMex.Net.Client.Controls
{
	/// <summary>
	/// AllowRefocus (true by default): whether an element focused on load (Loaded2.FocusFirst) takes
	/// the focus again each time it is loaded anew, or only the first time.
	/// </summary>
	public static class FocusManager2
	{
		public static readonly DependencyProperty AllowRefocusProperty =
			DependencyProperty.RegisterAttached("AllowRefocus", typeof(bool), typeof(FocusManager2), new PropertyMetadata(true));

		public static bool GetAllowRefocus(DependencyObject d) => (bool)d.GetValue(AllowRefocusProperty);

		public static void SetAllowRefocus(DependencyObject d, bool value) => d.SetValue(AllowRefocusProperty, value);
	}
}
