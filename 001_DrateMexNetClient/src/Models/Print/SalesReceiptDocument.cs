/*
 * Builds a printable sales receipt as a WPF flow document from a check header, its lines and the
 * organisation's settings. The constructor only stores these three inputs; the work happens in the
 * BuildDoc override, which appends blocks to the inherited doc in a fixed order: organisation
 * header grid, bold title, line-item table, totals grid, then signature grid. Each grid is laid
 * out by one private helper that reads the stored fields. GetHeader and GetFooter are called with
 * a page index and a page count, and they return the per-page header and footer elements.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls;
using DrateMex.Net.Client.Models.Inventory;
using Common.Tools;
using Label = System.Windows.Controls.Label;

namespace DrateMex.Net.Client.Models.Print
{
    /// <summary>
    /// Holds no state besides the three constructor arguments, so the document's content depends
    /// only on them and on the moment the footer is produced.
    /// </summary>
    class SalesReceiptDocument : BaseDocument
    {
        /// <summary>
        /// The stored references are used as given and are never reassigned or null-checked; a null
        /// header or settings object throws NullReferenceException inside HeaderBlock, the first
        /// step of BuildDoc.
        /// </summary>
        private CheckLine[] _checkLines;
        private Check _header;
        private WaybillSettings _waybillSettings;

        public SalesReceiptDocument(CheckLine[] checkLines, Check header, WaybillSettings waybillSettings)
        {
            _checkLines = checkLines;
            _header = header;
            _waybillSettings = waybillSettings;
        }

        public override FrameworkContentElement GetHeader(int page, int pageCount)
        {
            // Returns null for every page, so the receipt has no running header element.
            return null;
        }

        public override FrameworkContentElement GetFooter(int page, int pageCount)
        {
            // Shows page + 1, so page index 0 with pageCount 3 prints as page 1 of 3. DateTime.Now
            // is read on each call, so every footer carries the time at which it was produced, to
            // the minute.
            return new Paragraph(new Run($"страница {page + 1} из {pageCount}, время печати {DateTime.Now.ToString("dd.MM.yyyy HH:mm")}")) {
                FontFamily = new FontFamily("Arial"),
                FontSize = 8
            };
        }

        protected override void BuildDoc()
        {
            // Blocks appear in the flow document in the order they are added, so the sequence of
            // Add calls here is the printed order.
            doc.Blocks.Add(new BlockUIContainer(HeaderBlock()));

            var value = $"Товарный чек №" + _header.NumberDoc;
            doc.Blocks.Add(new Paragraph(new Run(value)) {
                FontWeight = FontWeights.Bold,
                FontSize = 16,
                TextAlignment = TextAlignment.Center,
            });

            // The nine columns must stay in the same order and count as the nine values in each
            // row array below; reordering one without the other puts values under the wrong
            // heading.
            var columns = new[] {
                new PrintColumn("№", 30, 1),
                new PrintColumn("Штрихкод", 115, 1),
                new PrintColumn("Название товара", 165, 1),
                new PrintColumn("Производи-\nтель", 90, 1),
                new PrintColumn("Кол-во", 55, 1),
                new PrintColumn("Цена розничная", 60, 1),
                new PrintColumn("розничная", 60, 1),
                new PrintColumn("скидки", 60, 1),
                new PrintColumn("с учетом скидки", 60, 1),
            };

            // Indexes 6 and 8, counted from zero, are the last three columns, so the group heading
            // sits above the retail, discount and discounted-sum columns.
            var groups = new[] {
                new ColumnGroup("Сумма", 6, 8),
            };

            // The index overload of Select supplies a zero-based i, so the first check line is
            // numbered 1. The projection is lazy and runs only when BuildTable enumerates rows; an
            // empty check array produces a table with headings and no rows.
            var rows = _checkLines.Select((o, i) => new object[] {
                i + 1,
                o.Barcode,
                o.Product,
                o.Producer,
                o.DisplayedQuantity,
                o.RetailCost,
                o.RetailSum,
                o.DiscontSum,
                o.Sum
            });
            BuildTable(rows, columns, groups);

            doc.Blocks.Add(new BlockUIContainer(TotalBlock()));

            doc.Blocks.Add(new BlockUIContainer(SingBlock()));

        }
        
        /// <summary>
        /// Five rows hold caption/value pairs: check number, date, organisation name, tax number
        /// and address. Column 0 is a star column that stays empty and takes the spare width,
        /// pushing the two Auto columns against the right edge.
        /// </summary>
        private Grid HeaderBlock()
        {
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition() {Width = new GridLength(1, GridUnitType.Star)});
            grid.ColumnDefinitions.Add(new ColumnDefinition() {Width = GridLength.Auto});
            grid.ColumnDefinitions.Add(new ColumnDefinition() {Width = GridLength.Auto});

            // Captions go in column 1, bold and right-aligned, so they line up against the values
            // in column 2, which are left-aligned.
            grid.Cell(0, 1, new Label {
                FontFamily = new FontFamily("Arial"),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Content = "Чек №:",
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(5, 0, 5, 0)
            });
            grid.Cell(0, 2, new Label {
                FontFamily = new FontFamily("Arial"),
                FontSize = 12,
                Content = _header.NumberDoc,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(5, 0, 5, 0)
            });

            grid.Cell(1, 1, new Label {
                FontFamily = new FontFamily("Arial"),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Content = "Дата:",
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(5, 0, 5, 0)
            });
            // Formats only the day, month and year of the check date, so any time part is dropped.
            grid.Cell(1, 2, new Label {
                FontFamily = new FontFamily("Arial"),
                FontSize = 12,
                Content = _header.Date.ToString("dd.MM.yyyy"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(5, 0, 5, 0)
            });

            grid.Cell(2, 1, new Label {
                FontFamily = new FontFamily("Arial"),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Content = "Название организации:",
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(5, 0, 5, 0)
            });
            grid.Cell(2, 2, new Label {
                FontFamily = new FontFamily("Arial"),
                FontSize = 12,
                Content = _waybillSettings.Name,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(5, 0, 5, 0)
            });

            grid.Cell(3, 1, new Label {
                FontFamily = new FontFamily("Arial"),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Content = "ИНН организации:",
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(5, 0, 5, 0)
            });
            grid.Cell(3, 2, new Label {
                FontFamily = new FontFamily("Arial"),
                FontSize = 12,
                Content = _waybillSettings.Inn,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(5, 0, 5, 0)
            });

            grid.Cell(4, 1, new Label {
                FontFamily = new FontFamily("Arial"),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Content = "Адрес организации:",
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(5, 0, 5, 0)
            });
            grid.Cell(4, 2, new Label {
                FontFamily = new FontFamily("Arial"),
                FontSize = 12,
                Content = _waybillSettings.Address,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(5, 0, 5, 0)
            });

            return grid;
        }

        /// <summary>
        /// Two amounts, each written out in words, each with a small caption on the row beneath.
        /// Column 0 is sized to its widest caption; column 1 takes the remaining width.
        /// </summary>
        private Grid TotalBlock()
        {
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition() {Width = GridLength.Auto});
            grid.ColumnDefinitions.Add(new ColumnDefinition() {Width = new GridLength(1, GridUnitType.Star)});

            grid.Cell(0, 0, new Label {
                FontFamily = new FontFamily("Arial"),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Content = "Скидка по итогам округления:",
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(5, 0, 5, 0)
            });

            // SumRounding is cast to decimal and then to double before being passed to
            // RusCurrency.Str, whose output becomes the label's text. A bottom-only border draws
            // an underline, and because the label stretches across the star column the line runs
            // to the right edge; SnapsToDevicePixels keeps that one-unit line sharp in print.
            grid.Cell(0, 1, new Label {
                FontFamily = new FontFamily("Arial"),
                FontSize = 12,
                Content = RusCurrency.Str((double)(decimal)_header.SumRounding),
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(0, 0, 0, 1),
                SnapsToDevicePixels = true,
                Margin = new Thickness(5, 0, 5, 0)
            });

            // Placed in the same column as the amount above so it centres under the underlined
            // text.
            grid.Cell(1, 1, new Label {
                FontFamily = new FontFamily("Arial"),
                FontSize = 9,
                Content = "(сумма прописью)",
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(5, 0, 5, 0)
            });

            grid.Cell(2, 0, new Label {
                FontFamily = new FontFamily("Arial"),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Content = "Итого на сумму:",
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(5, 0, 5, 0)
            });

            // Same conversion and underline as the rounding amount, applied to the check total.
            grid.Cell(2, 1, new Label {
                FontFamily = new FontFamily("Arial"),
                FontSize = 12,
                Content = RusCurrency.Str((double)(decimal)_header.Sum),
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(0, 0, 0, 1),
                SnapsToDevicePixels = true,
                Margin = new Thickness(5, 0, 5, 0)
            });

            grid.Cell(3, 1, new Label {
                FontFamily = new FontFamily("Arial"),
                FontSize = 9,
                Content = "(сумма прописью)",
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(5, 0, 5, 0)
            });

            return grid;
        }

        /// <summary>
        /// Column 2 is a star column and the first two are Auto, so the signature line in column 2
        /// stretches to the right edge while the others keep their content width.
        /// </summary>
        private Grid SingBlock()
        {
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition() {Width = GridLength.Auto});
            grid.ColumnDefinitions.Add(new ColumnDefinition() {Width = GridLength.Auto});
            grid.ColumnDefinitions.Add(new ColumnDefinition() {Width = new GridLength(1, GridUnitType.Star)});

            grid.Cell(0, 0, new Label {
                FontFamily = new FontFamily("Arial"),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Content = "Подпись провизора/фармацевта",
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(5, 0, 5, 0)
            });
            // An empty label whose bottom border forms the signature line. Its Auto column is
            // sized by the widest cell in that column, which here is the caption in row 1, so the
            // line is as wide as that caption plus margins.
            grid.Cell(0, 1, new Label {
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(0, 0, 0, 1),
                SnapsToDevicePixels = true,
                Margin = new Thickness(5, 0, 5, 0)
            });
            // Second underline in the star column, stretching across the remaining width, with its
            // own caption below in row 1.
            grid.Cell(0, 2, new Label {
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(0, 0, 0, 1),
                SnapsToDevicePixels = true,
                Margin = new Thickness(5, 0, 5, 0)
            });

            // Centred in column 0 under the bold signature title above it.
            grid.Cell(1, 0, new Label {
                FontFamily = new FontFamily("Arial"),
                FontSize = 12,
                Content = "М.П.",
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(5, 0, 5, 0)
            });

            grid.Cell(1, 1, new Label {
                FontFamily = new FontFamily("Arial"),
                FontSize = 9,
                Content = "(подпись)",
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(5, 0, 5, 0)
            });

            grid.Cell(1, 2, new Label {
                FontFamily = new FontFamily("Arial"),
                FontSize = 9,
                Content = "(расшифровка)",
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(5, 0, 5, 0)
            });

            return grid;
        }
    }
}
