using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace DrateMex.Net.Client.Models.Print
{
	/// <summary>
	/// Pages of another paginator framed by Margins: each page is the inner page plus the margins.
	/// With a BaseDocument, its header is drawn in the top margin and its footer in the bottom one,
	/// aligned with the inner page's text.
	/// </summary>
	public class WrapDocumentPaginator : DocumentPaginator
	{
		public static Thickness Margins = new Thickness(0, 30, 0, 30);

		private readonly DocumentPaginator paginator;
		private readonly BaseDocument document;

		public WrapDocumentPaginator(DocumentPaginator paginator, BaseDocument document = null)
		{
			this.paginator = paginator;
			this.document = document;
		}

		public override DocumentPage GetPage(int pageNumber)
		{
			if (!paginator.IsPageCountValid)
				paginator.ComputePageCount();
			var page = paginator.GetPage(pageNumber);
			var inner = paginator.PageSize;
			var result = new ContainerVisual();
			var content = new ContainerVisual { Transform = new TranslateTransform(Margins.Left, Margins.Top) };
			content.Children.Add(page.Visual);
			result.Children.Add(content);

			if (document != null) {
				var padding = (paginator.Source as FlowDocument)?.PagePadding ?? new Thickness(0);
				var x = Margins.Left + padding.Left;
				var width = inner.Width - padding.Left - padding.Right;
				if (document.PrintHeader)
					Draw(result, document.GetHeader(pageNumber, paginator.PageCount), x, 0, width, Margins.Top);
				if (document.PrintFooter)
					Draw(result, document.GetFooter(pageNumber, paginator.PageCount), x, Margins.Top + inner.Height, width, Margins.Bottom);
			}
			var size = PageSize;
			return new DocumentPage(result, size, new Rect(size), new Rect(Margins.Left, Margins.Top, inner.Width, inner.Height));
		}

		public override bool IsPageCountValid => paginator.IsPageCountValid;

		public override int PageCount => paginator.PageCount;

		public override Size PageSize
		{
			get => new Size(paginator.PageSize.Width + Margins.Left + Margins.Right,
				paginator.PageSize.Height + Margins.Top + Margins.Bottom);
			set => paginator.PageSize = new Size(value.Width - Margins.Left - Margins.Right,
				value.Height - Margins.Top - Margins.Bottom);
		}

		public override IDocumentPaginatorSource Source => paginator.Source;

		// Lays the element out as the first page of its own document of the given size.
		private static void Draw(ContainerVisual target, FrameworkContentElement element, double x, double y, double width, double height)
		{
			var block = element as Block ?? (element is Inline inline ? new Paragraph(inline) : null);
			if (block == null || width <= 0 || height <= 0)
				return;
			var flow = new FlowDocument(block) {
				PagePadding = new Thickness(0),
				ColumnWidth = width,
				ColumnGap = 0
			};
			var paginator = ((IDocumentPaginatorSource)flow).DocumentPaginator;
			paginator.PageSize = new Size(width, height);
			var visual = new ContainerVisual { Transform = new TranslateTransform(x, y) };
			visual.Children.Add(paginator.GetPage(0).Visual);
			target.Children.Add(visual);
		}
	}
}
