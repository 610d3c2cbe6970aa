/*
 * Builds a printable landscape waybill as a WPF flow document. The constructor fixes the page
 * geometry and sets up the styles. BuildDoc, which overrides the base document's build step, then
 * adds a three-cell title row, sender and recipient lines, a twelve-column line-item table with a
 * totals row, and two delivery-sum lines. The internet-order details in the title appear only when
 * the waybill's retail cost is fixed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Results;

namespace DrateMex.Net.Client.Models.Print
{
    public class WaybillDocument2 : BaseDocument
    {
        private Waybill waybill;
        private IList<WaybillLine> lines;
        private Style totalTextStyle;
        private Style totalTextInBracketsStyle;
        public WaybillDocument2(Waybill waybill, IList<WaybillLine> lines)
        {
            // Size values are device-independent units: a width of 1069 against a height of 756
            // gives landscape pages, and the padding leaves a 29-unit margin on every side.
            doc.PagePadding = new Thickness(29);
            ((IDocumentPaginatorSource)doc).DocumentPaginator.PageSize = new Size(1069, 756);
            this.waybill = waybill;
            this.lines = lines;
            BlockStyle = new Style(typeof(Paragraph));
            BlockStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, 12D));
            BlockStyle.Setters.Add(new Setter(System.Windows.Documents.Block.MarginProperty, new Thickness(0, 3, 0, 3)));
            // Passing the current HeaderStyle as the base keeps its setters and lets the new font
            // size and weight override them; TableHeaderStyle is extended the same way, while
            // BlockStyle and CellStyle are replaced outright.
            HeaderStyle = new Style(typeof(Run), HeaderStyle);
            HeaderStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, 14D));
            HeaderStyle.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.Bold));
            TableHeaderStyle = new Style(typeof(TableCell), TableHeaderStyle);
            TableHeaderStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, 12D));
            CellStyle = new Style(typeof(TableCell));
            CellStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, 10D));
            CellStyle.Setters.Add(new Setter(TableCell.BorderBrushProperty, Brushes.Black));
            // Each cell draws only its right and bottom border, so adjacent cells don't both draw
            // the edge they share.
            CellStyle.Setters.Add(new Setter(TableCell.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
            CellStyle.Setters.Add(new Setter(TableCell.PaddingProperty, new Thickness(2, 1, 2, 1)));

            // These styles serve the two delivery-sum lines at the end of BuildDoc, where the
            // bracketed source note is one point smaller than the text around it.
            totalTextStyle = new Style(typeof(Run));
            totalTextStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, 14D));
            totalTextInBracketsStyle = new Style(typeof(Run));
            totalTextInBracketsStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, 13D));
        }

        protected override void BuildDoc()
        {
            var header = "";
            // The header stays empty unless the retail cost is fixed. When it is, the first line
            // with a non-empty internet order id supplies the phone, id and wait date, and each of
            // them becomes "-" when no such line exists.
            if (waybill.IsRetailCostFixed)
            {
                var i = lines.FirstOrDefault(l => !String.IsNullOrEmpty(l.InternetOrderId));
                var orderPhone = i != null ? i.InternetOrderPhone : "-";
                var orderId = i?.InternetOrderId ?? "-";
                // If a matching line has no order date, this yields null and prints as an empty
                // wait date rather than "-". The "d" format is the current culture's short date
                // pattern.
                var waitDate = i != null ? i.InternetOrderDate?.ToString("d") : "-";
                header = $"Телефон клиента : {orderPhone}\r\nИнтернет - заказ : {orderId}\r\nОжидание до : {waitDate}";
            }

            var miniHeader = $"Накладная \n\n№ {waybill.ProviderDocumentId} от {waybill.DocumentDate:d}";

            var table = new Table();
            table.Columns.Add(new TableColumn { Width = GridLength.Auto });
            table.Columns.Add(new TableColumn { Width = GridLength.Auto });
            table.Columns.Add(new TableColumn { Width = GridLength.Auto });
            // Three auto-width cells: the left one is empty, the middle one holds the centred
            // title, and the right one holds the order details, pushed 100 units to the right.
            table.RowGroups.Add(new TableRowGroup {
                Rows = {
                new TableRow {
                    Cells = {
                        new TableCell(),
                        new TableCell(new Paragraph(new Run(miniHeader) { Style = HeaderStyle }) { TextAlignment = TextAlignment.Center }),
                        new TableCell(new Paragraph(new Run(header)) { FontSize=12, Margin = new Thickness(100,0,0,0) }),
                    }
                }
            } });
            doc.Blocks.Add(table);

            Block("От кого : " + waybill.SupplierName);
            Block("Кому : " + waybill.AddressName);
            var printColumns = new[] {
                    new PrintColumn("№ пп", 27, 1),
                    new PrintColumn("Наименование товара", 375, 1),
                    new PrintColumn("Маркировка", 30, 1),
                    new PrintColumn("Срок годности", 80, 1),
                    new PrintColumn("Серия товара", 70, 1),
                    new PrintColumn("Кол-во", 50, 1),
                    new PrintColumn("Цена гос. реестра, руб", 60, 1),
                    new PrintColumn("Цена постав-щика с НДС, руб", 60, 1),
                    new PrintColumn("Сумма постав-щика с НДС, руб", 60, 1),
                    new PrintColumn("Розн. наценка, %", 60, 1),
                    new PrintColumn("Розн. цена, руб", 60, 1),
                    new PrintColumn("Розн. сумма, руб", 60, 1),
                };
            // Each array must list its values in the same order as printColumns. Select's index
            // starts at 0, so ++i numbers rows from 1: the third line gets 3.
            var orderedLines = lines.Select((l, i) => new object[] { ++i, l.Product, l.IsMarking ? "М": "", l.Period, l.SerialNumber, l.Quantity,
                  l.RegistryCost, l.SupplierCost, l.Amount, l.RetailMarkup, l.RetailCost, l.RetailSum });
            var linesTable = BuildTable(orderedLines, printColumns);
            linesTable.Padding = new Thickness(0);
            linesTable.Margin = new Thickness(0);
            // The totals row goes into the first row group of the table that BuildTable returned.
            var totals = linesTable.RowGroups[0];
            // Positions match printColumns: index 5 sums Quantity, index 9 carries the
            // waybill-level Markup, and index 11 sums RetailSum, while null marks a column with no
            // total.
            var totalsLine = new object[] { null, "Итого", null, null, null, lines.Sum(l => l.Quantity),
                 null, null, null, waybill.Markup, null, lines.Sum(l => l.RetailSum) };
            BuildRow(totals, printColumns, totalsLine);
            var supplierSumAsText = "----";
            // SupplierSum is nullable. Null and zero both print as "----"; any other value prints
            // as CurrencyConverter.Convert text followed by "руб.".
            if (waybill.SupplierSum != null && waybill.SupplierSum != 0)
                supplierSumAsText = $"{CurrencyConverter.Convert(waybill.SupplierSum.Value)} руб.";
            Block(new Inline[] {
                    new Run("Сумма поставки ") { Style =  totalTextStyle },
                    new Run("(указано поставщиком)") { Style =  totalTextInBracketsStyle },
                    new Run(": " + supplierSumAsText ) { Style =  totalTextStyle },
            });

            // Sum is not nullable, so only zero falls back to "----".
            var sumAsText = "----";
            if (waybill.Sum != 0)
                sumAsText = $"{CurrencyConverter.Convert(waybill.Sum)} руб.";
            Block(new Inline[] {
                    new Run("Сумма поставки ") { Style =  totalTextStyle },
                    new Run("(подсчитано программой)") { Style =  totalTextInBracketsStyle },
                    new Run(": " + sumAsText) { Style =  totalTextStyle },
            });
        }
    }
}
