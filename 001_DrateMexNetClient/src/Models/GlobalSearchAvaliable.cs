/*
 * Builds a printable WPF flow document that shows where a searched product is in stock. It has a
 * bold right-aligned legal name, a centered bold message quoting the search term, and a table with
 * one row per OnlineStock item. The constructor only stores the data and fixes page size, padding
 * and styles. BuildDoc, the BaseDocument override, fills doc from the stored fields.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Contract;

namespace DrateMex.Net.Client.Models
{
	public class GlobalSearchAvaliable : BaseDocument
	{
		private List<OnlineStock> items;
		private string term;
		private string legalFullName;

		public GlobalSearchAvaliable(List<OnlineStock> items, string term, string legalFullName)
		{
			this.items = items;
			this.term = term;
			this.legalFullName = legalFullName;
			//устанавливаем отступы на страни. указываем формат страницы.
			doc.PagePadding = new Thickness(29);
			((IDocumentPaginatorSource)doc).DocumentPaginator.PageSize = new Size(756, 1069);
			BlockStyle = new Style(typeof (Paragraph))
				.Set(System.Windows.Documents.Block.FontSizeProperty, 12d)
				.Set(System.Windows.Documents.Block.MarginProperty, new Thickness(0, 1, 0, 1));
			// Header, table header and cell styles are based on the inherited style of the same
			// name, so they only override font size, weight or margin. BlockStyle is replaced
			// outright.
			HeaderStyle = new Style(typeof(Run), HeaderStyle)
				.Set(System.Windows.Documents.Block.FontSizeProperty, 12d)
				.Set(System.Windows.Documents.Block.FontWeightProperty, FontWeights.Normal)
				.Set(System.Windows.Documents.Block.MarginProperty, new Thickness(0));
			TableHeaderStyle = new Style(typeof (TableCell), TableHeaderStyle)
				.Set(System.Windows.Documents.Block.FontSizeProperty, 12d);
			CellStyle = new Style(typeof (TableCell), CellStyle)
				.Set(System.Windows.Documents.Block.FontSizeProperty, 12d);
			PrintHeader = false;
			// This later assignment replaces the uniform 29-unit padding set above. Pages end up
			// with 36 left, 6 top, 26 right and 6 bottom.
			doc.PagePadding = new Thickness(36, 6.0, 26, 6);
		}

		protected override void BuildDoc()
		{
			//заголовок
			doc.Blocks.Add(new Paragraph(new Run(legalFullName) { FontSize = 13 }) { TextAlignment = TextAlignment.Right, FontWeight = FontWeights.Bold });
			doc.Blocks.Add(new Paragraph(new Run("Вы искали '" + term + "', в наличии в аптеках по адресам и по следующим ценам: \n") { FontSize = 13 }) { TextAlignment = TextAlignment.Center, FontWeight = FontWeights.Bold });
			int i = 0;
			// The widths add up to 675. BuildTableHeader and BuildRow both read this array, so a
			// new column needs a matching value in the same position of the BuildRow call.
			var columns = new[]{
				new PrintColumn("№ \nп.п.", 30, 1),
				new PrintColumn("Адрес аптеки", 230, 1),
				new PrintColumn("Телефон", 85, 1),
				new PrintColumn("Наименование", 240, 1),
				new PrintColumn("Кол.", 40, 1),
				new PrintColumn("Цена", 50, 1),
			};
			//заголовок таблицы
			var table = BuildTableHeader(columns);
			doc.Blocks.Add(table);
			//группа строк для всей таблицы, контент
			var rowsGroup = table.RowGroups[0];
			//обавляем каждую строку
			foreach (var item in items) {
				// i starts at 0 and rises once per item, giving BuildRow the row's position. The
				// price uses N2, so 1234.5 prints as 1,234.50 under an English culture.
				BuildRow(rowsGroup, columns, i++, item.Address, item.PhonePublic, item.Product, item.Quantity.ToString(), item.RetailCost.ToString("N2"));
				var row = new TableRow();
				rowsGroup.Rows.Add(row);
			}
		}
	}
}
