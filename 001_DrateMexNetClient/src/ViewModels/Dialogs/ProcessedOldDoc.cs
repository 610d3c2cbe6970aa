/*
 * View model for a dialog that shows a block of text, with an optional bold header, as a WPF flow
 * document and asks whether to spend or delete the documents it lists. After it closes, the caller
 * reads WasCancelled, SpendDocs and DeleteDocs. SpendDocument and DeleteDocument each clear the
 * other flag, so after either call only one of the two is true.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using DrateMex.Net.Client.Config;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Models.Results;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
    public class ProcessedOldDoc : SlimScreen, ICancelable
    {
        public ProcessedOldDoc(string displayName, string text, string header = null)
        {
            DisplayName = displayName;
            Header = header ?? "";
            Text = text;
        }

        public string Text { get; set; }
        public string DisplayName { get; set; }
        public string Header { get; set; }
        public bool WasCancelled { get; set; }
        public bool DeleteDocs { get; set; }
        public bool SpendDocs { get; set; }

        /// <summary>
        /// Each read builds a new document, so changes to Text or Header appear on the next read. An object, so that the dialog loads where WPF does not run.
        /// </summary>
        public object Document
        {
            get { return ToFlowDocument(); }
            set { }
        }

        public FlowDocument ToFlowDocument()
        {
            // Body text uses 12-point type in the system message font, and the header uses 16.
            var doc = new FlowDocument { FontSize = 12, FontFamily = SystemFonts.MessageFontFamily };
            // The page size is reduced by the WrapDocumentPaginator margins on both sides. For
            // example, a width of 800 with left and right margins of 50 leaves 700 for the
            // content.
            var paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
            paginator.PageSize = new Size(
                paginator.PageSize.Width - WrapDocumentPaginator.Margins.Left - WrapDocumentPaginator.Margins.Right,
                paginator.PageSize.Height - WrapDocumentPaginator.Margins.Bottom - WrapDocumentPaginator.Margins.Top
            );
            // The constructor turns a null header into an empty string, so this check only leaves
            // out a blank header.
            if (!String.IsNullOrEmpty(Header))
            {
                var run = new Run(Header) { FontSize = 16 };
                doc.Blocks.Add(new Paragraph(new Bold(run)));
            }

            // With StringSplitOptions.None, blank lines stay as empty paragraphs. Text must not be
            // null here, or Split throws.
            foreach (var line in Text.Split(new[] { Environment.NewLine }, StringSplitOptions.None))
            {
                // Zero margin stops WPF's default paragraph spacing, so the lines stack like plain
                // text.
                doc.Blocks.Add(new Paragraph(new Run(line)) { Margin = new Thickness(0) });
            }
            return doc;
        }

        public void Init(Config.Config config)
        {
        }

        public void SpendDocument()
        {
            // WasCancelled is set to false before closing so the caller acts on SpendDocs.
            WasCancelled = false;
            DeleteDocs = false;
            SpendDocs = true;
            TryClose();
        }

        public void DeleteDocument()
        {
            // DeleteDocs is set last, after SpendDocs is cleared.
            WasCancelled = false;
            SpendDocs = false;
            DeleteDocs = true;
            TryClose();
        }
    }
}
