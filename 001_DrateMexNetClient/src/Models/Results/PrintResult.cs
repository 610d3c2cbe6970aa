using System;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using Caliburn.Micro;
using DrateMex.Net.Client.Models.Print;

namespace DrateMex.Net.Client.Models.Results
{
	// Prints a document through the print dialog: the document is laid out for the printable area of
	// the printer chosen; a document wider than tall is printed in landscape. Closing the dialog
	// without printing cancels the result.
	public class PrintResult : IResult
	{
		public string Name;
		public IFixedDocumentBuilder Document;

		public PrintResult(string name, IFixedDocumentBuilder document)
		{
			Name = name;
			Document = document;
		}

		public void Execute(ActionExecutionContext context)
		{
			var args = new ResultCompletionEventArgs();
			try {
				var dialog = new PrintDialog();
				if (dialog.ShowDialog() == true) {
					var paginator = Document.Build(new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight)).DocumentPaginator;
					if (paginator.PageSize.Width > paginator.PageSize.Height)
						dialog.PrintTicket.PageOrientation = PageOrientation.Landscape;
					dialog.PrintDocument(paginator, Name);
				}
				else {
					args.WasCancelled = true;
				}
			}
			catch (Exception e) {
				args.Error = e;
			}
			Completed?.Invoke(this, args);
		}

		public event EventHandler<ResultCompletionEventArgs> Completed;
	}
}
