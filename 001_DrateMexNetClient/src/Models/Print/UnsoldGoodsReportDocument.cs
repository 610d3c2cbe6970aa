/*
 * Builds a landscape printable report of unsold goods. BuildDoc adds a centred title, then passes
 * a twelve-column layout, two header groups over those columns and one row per UnsoldGoodsLine to
 * BuildTable.
 */
using System;
using System.Linq;
using System.Windows;
using DrateMex.Net.Client.ViewModels.Inventory;

namespace DrateMex.Net.Client.Models.Print
{
    public class UnsoldGoodsReportDocument : BaseDocument
    {
        private UnsoldGoodsLine[] _items;
        private DateTime _date;
        private string[] _addresses;

        public UnsoldGoodsReportDocument(UnsoldGoodsLine[] lines, DateTime date, string[] addresses)
        {
            // Page padding is set before BuildDoc runs. In WPF the Thickness order is left, top,
            // right, bottom.
            doc.PagePadding = new Thickness(36, 29, 50, 29);
            _items = lines;
            _date = date;
            _addresses = addresses;
        }

        protected override void BuildDoc()
        {
            Landscape();

            var header = Header("Отчет по товарам без движения");
            header.TextAlignment = TextAlignment.Center;

            var columns = new[] {
                new PrintColumn("№ п/п", 50),
                new PrintColumn("Адрес", 100),
                new PrintColumn("Наименование товара", 150),
                new PrintColumn("Производитель", 130),
                new PrintColumn("Срок годности", 80),
                new PrintColumn("Дата прихода", 80),
                new PrintColumn("Количество", 60),
                new PrintColumn("Сумма розн.", 60),
                new PrintColumn("Количество", 60),
                new PrintColumn("Сумма розн.", 60),
                new PrintColumn("Дата прихода", 80),
                new PrintColumn("Номер накладной", 60),
            };

            // Read as zero-based inclusive positions in columns, 6–7 covers the first
            // Количество/Сумма розн. pair and 8–11 covers the last four columns, so adding or
            // reordering columns means updating these numbers.
            var groups = new[] {
                new ColumnGroup("Остаток товара", 6, 7),
                new ColumnGroup("Последний приход", 8, 11)
            };

            // Prefix ++i turns the zero-based index into a 1-based row number, so the first line
            // shows 1. Null dates produce null cells rather than text.
            var rows =
                _items.Select((o, i) => new object[] {
                    ++i,
                    o.AddressName,
                    o.Product,
                    o.Producer,
                    o.Exp?.ToShortDateString(),
                    o.Date?.ToShortDateString(),
                    o.RestQuantity,
                    o.RestRetailSum,
                    o.LastInQuantity,
                    o.LastInRetailSum,
                    o.LastInDate?.ToShortDateString(),
                    o.LastInWaybillNumberDoc
                });
            var table = BuildTable(rows, columns, groups);
        }
    }
}
