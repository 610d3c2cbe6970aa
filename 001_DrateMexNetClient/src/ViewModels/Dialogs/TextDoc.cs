/*
 * Turns plain text into a printable FlowDocument. The document has an optional large bold header,
 * followed by one paragraph with no margin for each line of the text. The page size is reduced by
 * the WrapDocumentPaginator margins.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using DrateMex.Net.Client.Config;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Print;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
    public class TextDoc : IDocModel
    {
        public TextDoc(string displayName, string text, string header = null)
        {
            DisplayName = displayName;
            // Only null is replaced by the default message. An empty string is kept, and then no
            // header is printed.
            Header = header ?? "Предложения по данным позициям из заказа отсутствуют";
            Text = text;
        }

        public string Text { get; set; }
        public string DisplayName { get; set; }
        public string Header { get; set; }

        public FlowDocument ToFlowDocument()
        {
            var document = new FlowDocument();
            document.FontSize = 12;
            document.FontFamily = SystemFonts.MessageFontFamily;
            var paginator = ((IDocumentPaginatorSource) document).DocumentPaginator;
            // The printable area is the paginator's default page minus the WrapDocumentPaginator
            // margins on each side, so the text fits inside them.
            paginator.PageSize = new Size(paginator.PageSize.Width - WrapDocumentPaginator.Margins.Left - WrapDocumentPaginator.Margins.Right,
                paginator.PageSize.Height - WrapDocumentPaginator.Margins.Bottom - WrapDocumentPaginator.Margins.Top);
            if (!String.IsNullOrEmpty(Header))
                document.Blocks.Add(new Paragraph(new Bold(new Run(Header) {FontSize = 16})));
            // Lines are split on Environment.NewLine only. StringSplitOptions.None keeps blank
            // lines as empty paragraphs, while a lone "\n" stays inside a single paragraph.
            foreach (var line in Text.Split(new string[] {Environment.NewLine}, StringSplitOptions.None)) {
                document.Blocks.Add(new Paragraph(new Run(line)) {Margin = new Thickness(0)});
            }
            return document;
        }

        /// <summary>
        /// Does nothing; the configuration has no effect on this document.
        /// </summary>
        public void Init(Config.Config config)
        {
        }
    }
}
