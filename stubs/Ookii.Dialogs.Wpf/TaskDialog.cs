// Stand-in for Ookii.Dialogs.Wpf's TaskDialog (not served by NuGet): only the members DrateMex.Net calls. A plain WPF
// window with the icon, the main instruction and one button per TaskDialogButton; ShowDialog answers the button
// clicked, or null when the window is closed otherwise.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Ookii.Dialogs.Wpf
{
	public enum TaskDialogIcon
	{
		Custom,
		Warning,
		Error,
		Information,
		Shield
	}

	public class TaskDialogButton
	{
		public TaskDialogButton(string text)
		{
			Text = text;
		}

		public string Text { get; set; }
	}

	public class TaskDialog : Component
	{
		public string WindowTitle { get; set; }

		public string MainInstruction { get; set; }

		public TaskDialogIcon MainIcon { get; set; }

		public Collection<TaskDialogButton> Buttons { get; } = new Collection<TaskDialogButton>();

		public TaskDialogButton ShowDialog()
		{
			return ShowDialog(null);
		}

		public TaskDialogButton ShowDialog(Window owner)
		{
			TaskDialogButton result = null;
			var window = new Window {
				Title = WindowTitle ?? "",
				Owner = owner,
				SizeToContent = SizeToContent.WidthAndHeight,
				MaxWidth = 600,
				ResizeMode = ResizeMode.NoResize,
				ShowInTaskbar = owner == null,
				WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
			};
			var text = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10) };
			var icon = GetIcon(MainIcon);
			if (icon != null) {
				text.Children.Add(new System.Windows.Controls.Image {
					Source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()),
					Width = 32,
					Height = 32,
					Margin = new Thickness(0, 0, 10, 0),
					VerticalAlignment = VerticalAlignment.Top
				});
			}
			text.Children.Add(new TextBlock { Text = MainInstruction ?? "", TextWrapping = TextWrapping.Wrap, MaxWidth = 500 });
			var buttons = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(10, 0, 10, 10) };
			foreach (var button in Buttons) {
				var control = new Button { Content = button.Text, Margin = new Thickness(0, 5, 0, 0), Padding = new Thickness(8, 4, 8, 4) };
				control.Click += (sender, args) => {
					result = button;
					window.DialogResult = true;
				};
				buttons.Children.Add(control);
			}
			var content = new StackPanel();
			content.Children.Add(text);
			content.Children.Add(buttons);
			window.Content = content;
			window.ShowDialog();
			return result;
		}

		private static Icon GetIcon(TaskDialogIcon icon)
		{
			switch (icon) {
				case TaskDialogIcon.Warning:
					return SystemIcons.Warning;
				case TaskDialogIcon.Error:
					return SystemIcons.Error;
				case TaskDialogIcon.Information:
					return SystemIcons.Information;
				case TaskDialogIcon.Shield:
					return SystemIcons.Shield;
				// Custom gives no icon in this stub, whereas Ookii's dialog shows its
				// CustomMainIcon for it.
				default:
					return null;
			}
		}
	}
}
