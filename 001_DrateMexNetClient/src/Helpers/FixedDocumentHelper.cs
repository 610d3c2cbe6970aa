using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;

namespace DrateMex.Net.Client.Helpers
{
	public static class FixedDocumentHelper
	{
		// Lays the elements built for the items out like text: left to right, a new row when the
		// page width is used up, a new page when the height is.
		public static FixedDocument BuildFixedDoc<T>(Size pageSize, IEnumerable<T> items, Func<T, FrameworkElement> build)
		{
			var document = new FixedDocument();
			document.DocumentPaginator.PageSize = pageSize;
			FixedPage page = null;
			double x = 0, y = 0, rowHeight = 0;
			foreach (var item in items) {
				var element = build(item);
				element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
				var size = element.DesiredSize;
				if (page != null && x > 0 && x + size.Width > pageSize.Width) {
					x = 0;
					y += rowHeight;
					rowHeight = 0;
				}
				if (page == null || (y > 0 && y + size.Height > pageSize.Height)) {
					page = new FixedPage { Width = pageSize.Width, Height = pageSize.Height };
					document.Pages.Add(new PageContent { Child = page });
					x = y = rowHeight = 0;
				}
				FixedPage.SetLeft(element, x);
				FixedPage.SetTop(element, y);
				page.Children.Add(element);
				x += size.Width;
				rowHeight = Math.Max(rowHeight, size.Height);
			}
			return document;
		}
	}
}
