/*
 * Shows a string property in a read-only FlowDocumentScrollViewer. Each new value of Document goes
 * through Show, which builds a fresh FlowDocument and replaces the viewer's document.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace DrateMex.Net.Client.Controls
{
	/// <summary>
	/// Read-only, scrollable document shown from a bindable text.
	/// </summary>
	public class BindableDocument : ContentControl
	{
		public static readonly DependencyProperty DocumentProperty =
			DependencyProperty.Register(nameof(Document), typeof(string), typeof(BindableDocument),
				new PropertyMetadata(null, (d, e) => ((BindableDocument)d).Show((string)e.NewValue)));

		private readonly FlowDocumentScrollViewer viewer = new FlowDocumentScrollViewer {
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
		};

		public BindableDocument()
		{
			Content = viewer;
		}

		public string Document
		{
			get { return (string)GetValue(DocumentProperty); }
			set { SetValue(DocumentProperty, value); }
		}

		private void Show(string text)
		{
			// The document takes the control's font as it is at the time of the change. A null or
			// empty text leaves it with no paragraph, which blanks the viewer.
			var document = new FlowDocument { FontFamily = FontFamily, FontSize = FontSize, PagePadding = new Thickness(2) };
			if (!string.IsNullOrEmpty(text))
				document.Blocks.Add(new Paragraph(new Run(text)));
			viewer.Document = document;
		}
	}
}
