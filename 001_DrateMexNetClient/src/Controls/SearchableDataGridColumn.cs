using System;
using System.Windows;
using System.Windows.Controls;

namespace DrateMex.Net.Client.Controls
{
	// A text column whose cells take HighlightStyle when their text contains SearchTerm (the text searched for), so the
	// matches stand out in the column.
	public class SearchableDataGridColumn : DataGridTextColumnEx
	{
		public Style HighlightStyle { get; set; }

		public string SearchTerm { get; set; }

		protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
		{
			var element = base.GenerateElement(cell, dataItem);
			if (element is TextBlock block && HighlightStyle != null) {
				block.Loaded += (sender, args) => {
					var matches = !String.IsNullOrEmpty(SearchTerm)
						&& block.Text?.IndexOf(SearchTerm, StringComparison.CurrentCultureIgnoreCase) >= 0;
					cell.Style = matches ? HighlightStyle : null;
				};
			}
			return element;
		}
	}
}
