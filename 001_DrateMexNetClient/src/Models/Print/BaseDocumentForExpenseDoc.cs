/*
 * Builds the page header for printed expense documents from their posted state. With the
 * short-header flag, posted documents get no header and unposted ones only a right-aligned draft
 * label; otherwise the shared header table is used, gaining a draft row while unposted.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Common.Tools;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.Models.Print
{
	public abstract class BaseDocumentForExpenseDoc : BaseDocument
	{
		bool isHeaderWithoutFenleniaInfoAndDate;
		ICanBePosted expenseDoc;

		/// <summary>
		/// True only when the short header is requested and the document is already posted;
		/// GetHeader then returns null.
		/// </summary>
		protected bool isHeaderNull => isHeaderWithoutFenleniaInfoAndDate && !expenseDoc.IsNotPosted;

		public BaseDocumentForExpenseDoc(ICanBePosted doc, bool isHeaderWithoutFenleniaInfoAndDate = false)
		{
			expenseDoc = doc;

			this.isHeaderWithoutFenleniaInfoAndDate = isHeaderWithoutFenleniaInfoAndDate;
		}

		public override FrameworkContentElement GetHeader(int page, int pageCount)
		{
			if (isHeaderNull)
				return null;

			if (isHeaderWithoutFenleniaInfoAndDate)
			{
				var p = new Paragraph(new Run("Проект документа"))
				{
					FontFamily = new FontFamily("Arial"),
					FontSize = 10,
					TextAlignment = TextAlignment.Right
				};

				return p;
			}

			var table = GetHeaderTemplate() as Table;
			return ModifyDefaultHeaderIfNotPostedDocument(expenseDoc, table);
		}

		public static FrameworkContentElement ModifyDefaultHeaderIfNotPostedDocument(ICanBePosted doc, Table headerTable)
		{
			if (!doc.IsNotPosted)
				return headerTable;

			// An empty left cell pushes the right-aligned label to the second column; the row goes
			// into the first row group, so the table needs at least one.
			var row = new TableRow();
			row.Cells.Add(new TableCell());
			row.Cells.Add(new TableCell(new Paragraph(new Run("Проект документа")))
			{
				TextAlignment = TextAlignment.Right
			});

			headerTable.RowGroups[0].Rows.Add(row);
			return headerTable;
		}
	}
}
