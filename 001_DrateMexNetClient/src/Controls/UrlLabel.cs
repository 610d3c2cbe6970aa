/*
 * Shows Target as selectable read-only text, since Target overwrites Text on every change. A
 * left-button release opens the target through the shell, unless the release ended a text
 * selection.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DrateMex.Net.Client.Controls
{
	/// <summary>
	/// Read-only text of a web or e-mail address; a click that selects nothing opens it.
	/// </summary>
	public class UrlLabel : TextBox
	{
		public static readonly DependencyProperty TargetProperty =
			DependencyProperty.Register(nameof(Target), typeof(string), typeof(UrlLabel),
				new PropertyMetadata(null, (d, e) => ((UrlLabel)d).Text = (string)e.NewValue));

		public UrlLabel()
		{
			IsReadOnly = true;
			Cursor = Cursors.Hand;
		}

		public string Target
		{
			get { return (string)GetValue(TargetProperty); }
			set { SetValue(TargetProperty, value); }
		}

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonUp(e);
			var target = Target?.Trim();
			if (String.IsNullOrEmpty(target) || SelectionLength > 0)
				return;
			if (target.Contains("@") && !target.Contains("://"))
				target = "mailto:" + target;
			else if (!target.Contains("://"))
				target = "http://" + target;
			Process.Start(target);
		}
	}
}
