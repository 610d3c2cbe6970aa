using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DrateMex.Net.Client.ViewModels.Parts;

namespace DrateMex.Net.Client.Controls.Behaviors
{
	/// <summary>
	/// A row whose quantity is typed straight into the grid.
	/// </summary>
	public interface IInlineEditable
	{
		uint Value { get; set; }
	}

	/// <summary>
	/// Inline quantity editing in a grid: digits typed on the current IInlineEditable row make up its
	/// Value (the first digit replaces it, the next ones append), Backspace drops the last digit.
	/// Each change calls Updated of the editor; Enter, a move to another row or focus leaving the
	/// grid ends the edit with Committed. The editor is the one given, else the grid's DataContext.
	/// </summary>
	public class Editable
	{
		private readonly IEditor editor;
		private DataGrid grid;
		private IInlineEditable editing;

		public Editable(IEditor editor = null)
		{
			this.editor = editor;
		}

		private IEditor Editor => editor ?? grid?.DataContext as IEditor;

		public void Attach(DataGrid grid)
		{
			this.grid = grid;
			grid.PreviewTextInput += TextInput;
			grid.PreviewKeyDown += KeyDown;
			grid.SelectionChanged += (sender, args) => {
				if (args.OriginalSource == grid)
					Commit();
			};
			grid.LostKeyboardFocus += (sender, args) => {
				if (!grid.IsKeyboardFocusWithin)
					Commit();
			};
		}

		private void TextInput(object sender, TextCompositionEventArgs e)
		{
			// Text typed into a cell editor or another input stays there.
			if (e.OriginalSource is TextBoxBase || string.IsNullOrEmpty(e.Text) || !e.Text.All(char.IsDigit))
				return;
			if (!((grid.CurrentItem ?? grid.SelectedItem) is IInlineEditable item))
				return;
			ulong value = editing == item ? item.Value : 0;
			foreach (var c in e.Text)
				value = value * 10 + (ulong)(c - '0');
			e.Handled = true;
			if (value > uint.MaxValue)
				return;
			Update(item, (uint)value);
		}

		private void KeyDown(object sender, KeyEventArgs e)
		{
			if (e.OriginalSource is TextBoxBase)
				return;
			if (e.Key == Key.Back && editing != null && editing == (grid.CurrentItem ?? grid.SelectedItem)) {
				e.Handled = true;
				Update(editing, editing.Value / 10);
			}
			else if (e.Key == Key.Enter) {
				Commit();
			}
		}

		private void Update(IInlineEditable item, uint value)
		{
			if (editing != null && editing != item)
				Commit();
			editing = item;
			item.Value = value;
			Editor?.Updated();
		}

		private void Commit()
		{
			if (editing == null)
				return;
			editing = null;
			Editor?.Committed();
		}
	}
}
