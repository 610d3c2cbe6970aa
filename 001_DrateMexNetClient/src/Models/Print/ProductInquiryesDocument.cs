/*
 * Builds a printable report of product inquiries for a date range, using the array and period
 * given to the constructor. BuildDoc picks one of two layouts from the grouped flag. The grouped
 * layout is a three-column summary of name and request count. The other is a landscape,
 * five-column list giving each inquiry's date, name, comment and clerk. Both layouts title the
 * page with the period and pass their rows and column definitions to the base class's BuildTable.
 */
using System;
using System.Linq;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Models.Print
{
    public class ProductInquiryesDocument : BaseDocument
    {
        private ProductInquiry[] _items;
        private DateTime _start;
        private DateTime _end;
        private bool _grouped;

        public ProductInquiryesDocument(ProductInquiry[] lines, DateTime start, DateTime end, bool grouped)
        {
            // Thickness takes left, top, right, bottom, so the right padding here is wider than
            // the left.
            doc.PagePadding = new System.Windows.Thickness(36, 29, 50, 29);
            _items = lines;
            _start = start;
            _end = end;
            _grouped = grouped;
        }

        protected override void BuildDoc()
        {
            // Grouped rows carry only the name and Quantity, shown under the request-count column,
            // so the widths total 50 + 500 + 150 = 700 without calling Landscape.
            if (_grouped)
            {
                var header = Header("Сгрупированный запрос товаров за период с " +
                    _start.ToShortDateString() + " по " + _end.ToShortDateString());
                header.TextAlignment = System.Windows.TextAlignment.Center;
                var columns = new PrintColumn[]
                {
                    new PrintColumn("№ п/п", 50),
                    new PrintColumn("Наименование", 500),
                    new PrintColumn("Количество запросов", 150),
                };

                // Select's index is zero-based, and i += 1 yields the one-based row number, so the
                // item at index 0 prints as 1.
                var rows = _items.Select((o, i) =>
                    new object[] {
                        i += 1,
                        o.Name,
                        o.Quantity,
                    });

                var table = BuildTable(rows, columns);
            }
            else
            {
                // This layout's widths total 50 + 100 + 300 + 350 + 150 = 950, and it is the only
                // branch that calls Landscape before adding content.
                Landscape();

                var header = Header("Запрос товаров за период с " +
                    _start.ToShortDateString() + " по " + _end.ToShortDateString());
                header.TextAlignment = System.Windows.TextAlignment.Center;
                var columns = new PrintColumn[]
                {
                    new PrintColumn("№ п/п", 50),
                    new PrintColumn("Дата", 100),
                    new PrintColumn("Наименование", 300),
                    new PrintColumn("Комментарий", 350),
                    new PrintColumn("Кассир", 150)
                };

                var rows = _items.Select((o, i) =>
                    new object[] {
                        i += 1,
                        o.Date.ToShortDateString(),
                        o.Name,
                        o.Comment,
                        o.Clerk,
                    });

                var table = BuildTable(rows, columns);
            }
        }
    }
}
