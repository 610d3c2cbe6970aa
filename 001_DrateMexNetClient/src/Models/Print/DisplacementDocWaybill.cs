/*
 * Builds an acceptance and retail-pricing act for a displacement document in two forms: a WPF flow
 * document through BuildDoc and an NPOI HSSF workbook through Excel. The constructor resolves the
 * sender and receiver labels from the settings' waybill entries and keeps the lines and the
 * optional reassessment document for both outputs. Both outputs share GetName for the title and
 * GetRows for the table body, so the 21 values per row must stay in step with both column lists.
 * When a reassessment document is present, its line whose SrcStock id equals a displacement line's
 * DstStock id supplies the final retail price and sum. Otherwise the line's own retail values are
 * used.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DrateMex.Net.Client.Config;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Inventory;
using Common.NHibernate;
using Common.Tools;
using NHibernate;
using NHibernate.Linq;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using IRow = NPOI.SS.UserModel.IRow;
using ISheet = NPOI.SS.UserModel.ISheet;
using IWorkbook = NPOI.SS.UserModel.IWorkbook;
using HorizontalAlignment = NPOI.SS.UserModel.HorizontalAlignment;
using VerticalAlignment = NPOI.SS.UserModel.VerticalAlignment;

namespace DrateMex.Net.Client.Models.Print
{
    /// <summary>
    /// Printable and Excel-exportable act built from one displacement document, its lines and an
    /// optional reassessment document.
    /// </summary>
    public class DisplacementDocWaybill : BaseDocumentForExpenseDoc, IExcelDocuemnt
    {
        /// <summary>
        /// Source of the number, date, addresses and the supplier total printed below the table.
        /// </summary>
        public DisplacementDoc Doc;
        /// <summary>
        /// May be null; every use goes through null-conditional access and falls back to blanks or
        /// to the line's own retail values.
        /// </summary>
        public ReassessmentDoc ReassDoc;
        /// <summary>
        /// Same instance as the inherited Settings, so values set there appear in the commission
        /// and signature text.
        /// </summary>
        private DocSettings docSettings;
        /// <summary>
        /// Built once in the constructor as "waybill name, source address name".
        /// </summary>
        private string Sender;
        private string Receiver;
        /// <summary>
        /// Table rows in the given order; numbering in GetRows follows this order starting at 1.
        /// </summary>
        private IList<DisplacementLine> Lines;

        /// <summary>
        /// Only Excel writes into this builder, and Excel returns its book.
        /// </summary>
        private ExcelBuilder builder = new ExcelBuilder();

        public DisplacementDocWaybill(Settings settings, DisplacementDoc doc, IList<DisplacementLine> lines, ReassessmentDoc reassessmentDoc) : base(doc, true)
        {
            Doc = doc;
            Lines = lines;
            Settings = docSettings = new DocSettings();
            ReassDoc = reassessmentDoc;
            // Prefers the explicit source address id and falls back to the document's own address
            // id.
            var senderAddressId = doc.SrcAddressId ?? doc.Address.Id;
            var sender = settings.Waybills.FirstOrDefault(x => x.BelongsToAddress?.Id == senderAddressId);
            // Second lookup matches the waybill's Address text against the source address name
            // when no waybill is tied to the address id.
            if (sender == null)
                sender = settings.Waybills.FirstOrDefault(x => x.Address == doc.SrcAddressName);
            // With no matching waybill, sender?.Name is null and concatenates as empty, so the
            // label starts with ", " followed by the address name; with name "A" and address "B"
            // it reads "A, B".
            Sender = sender?.Name + ", " + doc.SrcAddressName;
            // The receiver is matched only by destination address id, with no name fallback.
            var receiver = settings.Waybills.FirstOrDefault(x => x.BelongsToAddress?.Id == doc.DstAddress.Id);
            Receiver = receiver?.Name + ", " + doc.DstAddressName;
        }

        protected override void BuildDoc()
        {
            // The act has no page footer.
            PrintFooter = false;
            // Top padding shrinks from 29 to 6 when there is no header, while left, right and
            // bottom stay 36, 50 and 36.
            doc.PagePadding = isHeaderNull ? new Thickness(36, 6, 50, 36) : new Thickness(36, 29, 50, 36);
            HeaderStyle = new Style(typeof(Run), HeaderStyle) {
                Setters = {
                    new Setter(TextElement.FontSizeProperty, 14d),
                    new Setter(System.Windows.Documents.Block.TextAlignmentProperty, TextAlignment.Center),
                }
            };

            BlockStyle = new Style(typeof(Paragraph)) {
                Setters = {
                    new Setter(TextElement.FontSizeProperty, 10d)
                }
            };
            // Zero cell spacing with only top and left table borders of width 1.
            TableStyle = new Style(typeof(Table))
            {
                Setters =
                {
                    new Setter(TextElement.FontSizeProperty, 11d),
                    new Setter(Table.CellSpacingProperty, 0d),
                    new Setter(System.Windows.Documents.Block.BorderBrushProperty, Brushes.Black),
                    new Setter(System.Windows.Documents.Block.BorderThicknessProperty, new Thickness(1, 1, 0, 0))
                }
            };

            // Landscape is set before any content is added, so the wide 21-column table has room.
            Landscape();
            var name = Header(GetName());
            name.TextAlignment = TextAlignment.Center;

            // Without a reassessment document both the number and the date print as underscore
            // blanks to be filled in by hand.
            var nakl = Block($"Переоценка №{ReassDoc?.NumberDoc ?? "_________"} от {ReassDoc?.Date.ToShortDateString() ?? "__________"}");
            nakl.TextAlignment = TextAlignment.Center;
            nakl.FontSize = 12;

            Block($"Отправитель: {Sender}");
            // The d format gives the short date pattern of the current culture.
            Block($"Получатель: {Receiver}, Накладная № {Doc.NumberDoc} от {Doc.Date:d}");
            var worker = Block($"Комиссия в составе {docSettings.Worker}, {docSettings.Head}, {docSettings.Member}, произвела приемочный контроль лекарственных препаратов и товаров аптечного ассортимента:");
            worker.FontSize = 9;

            // Order and count (21) must match the values produced by GetRows; the last two columns
            // hold the reassessed retail price and sum.
            var columns = new[] {
                new PrintColumn("№", 20, 1),
                new PrintColumn("Наименование товара", 100, 1),
                new PrintColumn("Серия", 50, 1),
                new PrintColumn("Ед.", 25, 1),
                new PrintColumn("Кол-во", 40, 1),
                new PrintColumn("Цена произ-водителя без НДС, руб", 40, 1),
                new PrintColumn("Цена пред. опт торговли", 40, 1),
                new PrintColumn("опт", 40, 1),
                new PrintColumn("с НДС", 40, 1),
                new PrintColumn("% надб.", 40, 1),
                new PrintColumn("Сумма", 40, 1),
                new PrintColumn("% НДС", 40, 1),
                new PrintColumn("Сумма", 40, 1),
                new PrintColumn("Розничная цена, руб.", 40, 1),
                new PrintColumn("Сумма розничная, руб.", 40, 1),
                new PrintColumn("Региональный рег. данные о тов.", 40, 1),
                new PrintColumn("Произ-водитель", 60, 1),
                new PrintColumn("ЖВ", 25, 1),
                new PrintColumn("Срок годности", 50, 1),
                new PrintColumn("Розничная цена, руб.", 40, 1),
                new PrintColumn("Сумма розничная, руб.", 40, 1),
            };

            // Group indexes are zero-based column positions: 7 and 8 are "опт" and "с НДС", 9 and
            // 10 are markup percent and amount, 11 and 12 are VAT percent and amount, and 19 and
            // 20 are the reassessment pair.
            var groups = new[] {
                new ColumnGroup("Сумма", 7, 8),
                new ColumnGroup("Торг.надбавка", 9, 10),
                new ColumnGroup("НДС", 11, 12),
                new ColumnGroup("Переоценка", 19, 20),
            };

            NotmalizeWidth(columns);
            var stubRows = GetRows();
            var table = BuildTable(stubRows, columns, groups);
            // Supplier sum with VAT across all lines, shown under column 8 of the totals row.
            var sum = Lines.Sum(x => x.SupplierSum);
            var rows = table.RowGroups[0].Rows;
            // Totals row; its cells must cover exactly 21 columns: a 5-column label, then one cell
            // each for columns 5 through 20.
            rows.Add(new TableRow {
                Cells = {
                    new TableCell(new Paragraph(new Run("Итого: ")) {
                        KeepTogether = true
                    }) {
                        // Label spans columns 0 to 4 (number, name, series, unit, quantity), which
                        // have no meaningful total.
                        Style = CellStyle,
                        FontWeight = FontWeights.Bold,
                        ColumnSpan = 5,
                    },
                    new TableCell(new Paragraph(new Run((Lines.Sum(x => x.ProducerCost) ?? 0).ToString("0.00"))) {
                        KeepTogether = true
                    }) {
                        Style = CellStyle,
                        FontWeight = FontWeights.Bold,
                        TextAlignment = TextAlignment.Right,
                    },
                    Cell(""),
                    new TableCell(new Paragraph(new Run(Lines.Sum(x => x.SupplierSumWithoutNds).ToString("0.00"))) {
                        KeepTogether = true
                    }) {
                        Style = CellStyle,
                        FontWeight = FontWeights.Bold,
                        TextAlignment = TextAlignment.Right,
                    },
                    new TableCell(new Paragraph(new Run(sum.ToString("0.00"))) {
                        KeepTogether = true
                    }) {
                        Style = CellStyle,
                        FontWeight = FontWeights.Bold,
                        TextAlignment = TextAlignment.Right,
                    },
                    Cell(""),
                    Cell(""),
                    Cell(""),
                    new TableCell(new Paragraph(new Run((Lines.Sum(x=>x.NdsAmount) ?? 0).ToString("0.00"))) {
                        KeepTogether = true
                    }) {
                        Style = CellStyle,
                        FontWeight = FontWeights.Bold,
                        TextAlignment = TextAlignment.Right,
                    },
                    Cell(""),
                    new TableCell(new Paragraph(new Run(Lines.Sum(x=>x.RetailSum).ToString("0.00"))) {
                        KeepTogether = true
                    }) {
                        Style = CellStyle,
                        FontWeight = FontWeights.Bold,
                        TextAlignment = TextAlignment.Right,
                    },
                    Cell(""),
                    Cell(""),
                    Cell(""),
                    Cell(""),
                    Cell(""),
                    new TableCell(new Paragraph(new Run(Lines.Sum(x => (ReassDoc?.Lines.FirstOrDefault(l=>l.SrcStock.Id == x.DstStock.Id)?.RetailSum) ?? x.RetailSum).ToString("0.00"))) {
                        KeepTogether = true
                    }) {
                        Style = CellStyle,
                        FontWeight = FontWeights.Bold,
                        TextAlignment = TextAlignment.Right,
                    },
                }
            });
            // Uses the document's own SupplierSum rather than the line total computed above.
            var total = Block("\r\n"
                + $"Всего наименований {Lines.Count} на сумму {Doc.SupplierSum:0.00}\r\n"
                + $"Ценообразование произвел   {docSettings.Worker}____________");
            total.FontSize = 11;
            var check = Block("\r\n"
                + "Товар проверен и принят Расхождения (есть/нет)\r\n"
                + "По ассортименту\r\n"
                + "По количеству упаковок\r\n"
                + "По качеству\r\n"
                + "На соответствие специальных условий хранения\r\n"
                + "На повреждение транспортной тары");
            check.FontSize = 11;
            // The long runs of spaces push the member signature lines under the "Члены комиссии"
            // heading.
            var signature = Block("Председатель комиссии   " + docSettings.Head + "____________                                     Члены комиссии:\r\n"
            + "                                                                                                                                                     " + docSettings.Member + "(____________)\r\n"
            + "                                                                                                                                                     (____________)");
            signature.FontSize = 11;
        }

        /// <summary>
        /// Title used both as the printed header and as the first Excel row.
        /// </summary>
        public string GetName()
        {
            // Dated with the current date at build time, not the document date, so the same act
            // printed on another day shows a different date.
            return $"АКТ ПРИЕМКИ ТОВАРА И ФОРМИРОВАНИЯ РОЗНИЧНЫХ ЦЕН  №{Doc.NumberDoc} от {DateTime.Now:d}";
        }

        /// <summary>
        /// One object array per line, in column order; BuildTable and WriteTable both consume it.
        /// </summary>
        IEnumerable<object[]> GetRows()
        {
            // i is zero-based, so rows are numbered from 1.
            return Lines.Select((x, i) => new object[] {
                i + 1,
                x.Product,
                x.SerialNumber,
                x.Unit,
                x.Quantity,
                x.ProducerCost,
                x.SupplierCost,
                x.SupplierSumWithoutNds,
                x.SupplierSum,
                x.RetailMarkup,
                x.RetailSum - x.SupplierSum,
                x.Nds,
                x.NdsAmount,
                x.RetailCost,
                x.RetailSum,
                x.Certificates,
                x.Producer,
                x.VitallyImportant == true ? "+" : "-" ,
                x.Period,
                ReassDoc?.Lines.FirstOrDefault(l=>l.SrcStock.Id == x.DstStock.Id)?.RetailCost ?? x.RetailCost,
                ReassDoc?.Lines.FirstOrDefault(l=>l.SrcStock.Id == x.DstStock.Id)?.RetailSum ?? x.RetailSum,
            });
        }

        /// <summary>
        /// Produces the same act as BuildDoc in an HSSF workbook, using explicit row positions for
        /// merges and heights.
        /// </summary>
        public HSSFWorkbook Excel()
        {
            // Same 21 columns as the printed version, with some widths and hyphenated captions
            // adjusted for the sheet.
            builder.Columns = new[] {
                new PrintColumn("№", 20, 1),
                new PrintColumn("Наименование товара", 100, 1),
                new PrintColumn("Серия", 55, 1),
                new PrintColumn("Ед.", 25, 1),
                new PrintColumn("Кол-во", 50, 1),
                new PrintColumn("Цена произ-водителя без НДС, руб.", 40, 1),
                new PrintColumn("Цена пред. опт торговли", 40, 1),
                new PrintColumn("опт", 40, 1),
                new PrintColumn("с НДС", 40, 1),
                new PrintColumn("% надб.", 40, 1),
                new PrintColumn("Сумма", 40, 1),
                new PrintColumn("% НДС", 40, 1),
                new PrintColumn("Сумма", 40, 1),
                new PrintColumn("Рознич-ная цена, руб.", 40, 1),
                new PrintColumn("Сумма рознич-ная, руб.", 40, 1),
                new PrintColumn("Региональный рег. данные о тов.", 40, 1),
                new PrintColumn("Произ-водитель", 60, 1),
                new PrintColumn("ЖВ", 25, 1),
                new PrintColumn("Срок годности", 50, 1),
                new PrintColumn("Рознич-ная цена, руб.", 40, 1),
                new PrintColumn("Сумма рознич-ная, руб.", 40, 1),
            };

            // One inner array means one row of group captions above the column headers.
            builder.Groups = new[] {
                new[] {
                    new ColumnGroup("Сумма", 7, 8),
                    new ColumnGroup("Торг.надбавка", 9, 10),
                    new ColumnGroup("НДС", 11, 12),
                    new ColumnGroup("Переоценка", 19, 20),
                }
            };

            // Title spans all 21 columns.
            builder.Header(GetName(), builder.Columns.Length);
            builder.Block("Переоценка №" + (ReassDoc?.NumberDoc ?? "_________") +
                " от " + (ReassDoc?.Date.ToShortDateString() ?? "__________"));
            // Assumes the title took row 0 and the reassessment line landed in row 1; the merge
            // and the centred 11-point style below target that row.
            builder.sheet.AddMergedRegion(new CellRangeAddress(1, 1, 0, builder.Columns.Length - 1));
            var style = builder.sheet.Workbook.CreateCellStyle();
            style.Alignment = HorizontalAlignment.Center;
            style.VerticalAlignment = VerticalAlignment.Center;
            var font = builder.sheet.Workbook.CreateFont();
            font.FontHeightInPoints = 11;
            style.SetFont(font);
            builder.sheet.GetRow(1).GetCell(0).CellStyle = style;
            builder.Block($"Отправитель: {Sender}");
            builder.Block($"Получатель: {Receiver}, Накладная № {Doc.NumberDoc} от {Doc.Date:d}");
            builder.Block($"Комиссия в составе {docSettings.Worker}, {docSettings.Head}, {docSettings.Member}, произвела приемочный контроль лекарственных препаратов и товаров аптечного ассортимента:");
            // Header style is changed before WriteTable so the column captions are written centred
            // and wrapped.
            builder.TableHeaderStyle.VerticalAlignment = VerticalAlignment.Center;
            builder.TableHeaderStyle.Alignment = HorizontalAlignment.Center;
            builder.TableHeaderStyle.WrapText = true;
            builder.WriteTable(GetRows());

            // Starting at row 6, every row written so far is reset to the default height.
            for (var i = 6; i < builder.ActiveRow; i++) {
                builder.sheet.GetRow(i).Height = -1;
            }

            var sum = Lines.Sum(x => x.SupplierSum);
            // ActiveRow is advanced here so the blocks written after the totals do not overwrite
            // this row.
            var row = builder.sheet.CreateRow(builder.ActiveRow++);
            // Totals reuse the exporter's header style so they stand out like column captions.
            var headerStyle = ExcelExporter.CreateHeaderStyle(builder.sheet.Workbook);
            row.Cell(0, "Итого: ", headerStyle);
            // Cell positions mirror the printed totals row, and decimal totals are cast to double
            // for numeric Excel cells.
            row.Cell(5, (double)Lines.Sum(x => x.ProducerCost).GetValueOrDefault(), headerStyle);
            row.Cell(6, "", headerStyle);
            row.Cell(7, (double)Lines.Sum(x => x.SupplierSumWithoutNds), headerStyle);
            row.Cell(8, (double)sum, headerStyle);
            row.Cell(9, "", headerStyle);
            row.Cell(10, "", headerStyle);
            row.Cell(11, "", headerStyle);
            row.Cell(12, (double)Lines.Sum(x => x.NdsAmount).GetValueOrDefault(), headerStyle);
            row.Cell(13, "", headerStyle);
            // Column 14 totals the line retail sums, before any reassessment override.
            row.Cell(14, (double)Lines.Sum(x => x.RetailSum), headerStyle);
            row.Cell(15, "", headerStyle);
            row.Cell(16, "", headerStyle);
            row.Cell(17, "", headerStyle);
            row.Cell(18, "", headerStyle);
            row.Cell(19, "", headerStyle);
            // Column 20 repeats the reassessment lookup from GetRows, so the total matches the
            // reassessed sums above it.
            row.Cell(20, (double)Lines.Sum(x => (ReassDoc?.Lines.FirstOrDefault(l => l.SrcStock.Id == x.DstStock.Id)?.RetailSum) ?? x.RetailSum), headerStyle);

            // Merges the label across columns 0 to 4, like ColumnSpan 5 in the printed table.
            builder.sheet.AddMergedRegion(new CellRangeAddress(row.RowNum, row.RowNum, 0, 4));
            // Fixed heights for rows 4 and 5, set after the loop above so they are not reset to
            // the default.
            builder.sheet.GetRow(4).Height = 3 * 256;
            builder.sheet.GetRow(5).Height = 2 * 256;

            // Unlike the printed act, the total here is the line sum, followed by the amount in
            // words.
            builder.Block($"Всего наименований {Lines.Count} на сумму {sum:0.00} ({TextUtil.NumToString((double)sum)})\r\n"
                          + $"Ценообразование произвел   {docSettings.Worker}____________");
            builder.Block("\r\n"
                          + "Товар проверен и принят Расхождения (есть/нет)\r\n"
                          + "По ассортименту\r\n"
                          + "По количеству упаковок\r\n"
                          + "По качеству\r\n"
                          + "На соответствие специальных условий хранения\r\n"
                          + "На повреждение транспортной тары");
            // The padding spaces place the member lines under the members heading, as in the
            // printed version.
            builder.Block("Председатель комиссии   " + docSettings.Head + "____________                                     Члены комиссии:\r\n"
           + "                                                                                                                                                     " + docSettings.Member + "(____________)\r\n"
           + "                                                                                                                                                     (____________)");
            var sheet = builder.sheet;
            // Widths are in 1/256 of a character, so 28 * 256 makes column 1 about 28 characters
            // wide; columns 19 and 20 keep the default width.
            sheet.SetColumnWidth(0, 3 * 256);
            sheet.SetColumnWidth(1, 28 * 256);
            sheet.SetColumnWidth(2, 6 * 256);
            sheet.SetColumnWidth(3, 3 * 256);
            sheet.SetColumnWidth(4, 4 * 256);
            sheet.SetColumnWidth(5, 8 * 256);
            sheet.SetColumnWidth(6, 8 * 256);
            sheet.SetColumnWidth(7, 8 * 256);
            sheet.SetColumnWidth(8, 8 * 256);
            sheet.SetColumnWidth(9, 8 * 256);
            sheet.SetColumnWidth(10, 8 * 256);
            sheet.SetColumnWidth(11, 6 * 256);
            sheet.SetColumnWidth(12, 8 * 256);
            sheet.SetColumnWidth(13, 8 * 256);
            sheet.SetColumnWidth(14, 8 * 256);
            sheet.SetColumnWidth(15, 8 * 256);
            sheet.SetColumnWidth(16, 15 * 256);
            sheet.SetColumnWidth(17, 4 * 256);
            sheet.SetColumnWidth(18, 10 * 256);
            return builder.book;
        }

        /// <summary>
        /// Editable names printed in the act; the Display names label each field.
        /// </summary>
        [Description("Настройки документа")]
        public class DocSettings
        {
            [Display(Name = "Ценообразование произвел")]
            public string Worker { get; set; }

            [Display(Name = "Председатель комиссии")]
            public string Head { get; set; }

            [Display(Name = "Члены комиссии")]
            public string Member { get; set; }
        }
    }
}
