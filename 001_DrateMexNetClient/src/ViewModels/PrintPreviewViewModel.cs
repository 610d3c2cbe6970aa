using System.Windows;
using System.Windows.Documents;
using Caliburn.Micro;
using DrateMex.Net.Client.Models.Results;

namespace DrateMex.Net.Client.ViewModels
{
	// The print preview of a document: its pages laid out for an A4 sheet, and printing through the print dialog.
	public class PrintPreviewViewModel : Screen
	{
		private static readonly Size A4 = new Size(793.7, 1122.5);
		private readonly PrintResult print;

		public PrintPreviewViewModel(PrintResult print)
		{
			this.print = print;
			DisplayName = print.Name;
			Document = print.Document.Build(A4);
		}

		public FixedDocument Document { get; }

		public IResult Print()
		{
			return print;
		}
	}
}
