/*
 * Prints a grid like its base but builds the page header from the default header template, passing
 * it with the postable document through the expense-document helper.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace DrateMex.Net.Client.Models.Print
{
	public class TableDocForExpenseDoc : TableDoc
	{
		private ICanBePosted expenseDoc;

		public TableDocForExpenseDoc(ICanBePosted doc, string name, DataGrid grid)
			: base(name, grid)
		{
			expenseDoc = doc;
		}

		public override FrameworkContentElement GetHeader(int page, int pageCount)
		{
			var source = GetHeaderTemplate() as Table;
			return BaseDocumentForExpenseDoc.ModifyDefaultHeaderIfNotPostedDocument(expenseDoc, source);
		}
	}
}
