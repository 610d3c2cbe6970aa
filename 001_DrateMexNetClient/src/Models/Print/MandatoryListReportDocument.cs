/*
 * Builds a landscape print report for a given date: the constructor keeps the report lines and the
 * date, and BuildDoc writes two centered header lines, then a four-column table with one row per
 * line, sorted by catalog full name.
 */
using System;
using System.Windows;
using DrateMex.Net.Client.Models.Results;
using System.Linq;

namespace DrateMex.Net.Client.Models.Print
{
	public class MandatoryListReportDocument : BaseDocument
	{
		private MandatoryListReportLine[] _items;
		private DateTime _date;
		private string[] _addresses;

		public MandatoryListReportDocument(MandatoryListReportLine[] lines, DateTime date, string[] addresses)
		{
			doc.PagePadding = new Thickness(36, 29, 50, 29);
			_items = lines;
			_date = date;
			_addresses = addresses;
		}

		protected override void BuildDoc()
		{
			Landscape();
			Header("ОТСУТСТВУЮЩИЕ НА " + _date.ToShortDateString() + " ПОЗИЦИИ ИЗ МИНИМАЛЬНОГО").TextAlignment = TextAlignment.Center;
			Header("АССОРТИМЕНТА ЛЕКАРСТВЕННЫХ ПРЕПАРАТОВ, НЕОБХОДИМЫХ ДЛЯ ОКАЗАНИЯ МЕДИЦИНСКОЙ ПОМОЩИ").TextAlignment = TextAlignment.Center;

			var columns = new[] {
				new PrintColumn("№ п/п", 50, 1),
				new PrintColumn("Адрес", 250, 1),
				new PrintColumn("Наименование", 330, 1),
				new PrintColumn("Форма выпуска", 330, 1)
			};

			// Rows are numbered after sorting, so numbers follow the sorted order. Select's index
			// starts at zero, so ++i makes the first row 1.
			var data = _items.OrderBy(x => x.Catalog.FullName)
				.Select((o, i) => new object[] {
					++i,
					o.Address.Name,
					o.Catalog.Name,
					o.Catalog.Form
				});
			var table = BuildTable(data, columns, null);
		}
	}
}
