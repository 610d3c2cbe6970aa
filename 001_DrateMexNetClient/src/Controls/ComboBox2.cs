using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace DrateMex.Net.Client.Controls
{
	/// <summary>
	/// ComboBox for search-as-you-type lists. When editable, the typed text is the search term: it is
	/// not completed from the items, the list opens when the items of the term arrive and opening it
	/// keeps the caret where it was instead of selecting the whole text.
	/// </summary>
	public class ComboBox2 : ComboBox
	{
		private TextBox editor;

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			editor = GetTemplateChild("PART_EditableTextBox") as TextBox;
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == IsEditableProperty) {
				IsTextSearchEnabled = !IsEditable;
				StaysOpenOnEdit = IsEditable;
			}
		}

		protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
		{
			base.OnItemsChanged(e);
			// Items come in after the term was typed: show them to the one typing.
			if (IsEditable && IsKeyboardFocusWithin && !String.IsNullOrEmpty(Text) && Items.Count > 0)
				IsDropDownOpen = true;
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			if (IsEditable && !IsDropDownOpen && e.Key == Key.Down && Items.Count > 0) {
				IsDropDownOpen = true;
				e.Handled = true;
				return;
			}
			base.OnPreviewKeyDown(e);
		}

		protected override void OnDropDownOpened(EventArgs e)
		{
			base.OnDropDownOpened(e);
			if (editor == null)
				return;
			var caret = editor.CaretIndex;
			// The base selects the whole text after opening; the caret is put back once it has.
			Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)(() => {
				editor.SelectionLength = 0;
				editor.CaretIndex = Math.Min(caret, editor.Text.Length);
			}));
		}
	}
}
