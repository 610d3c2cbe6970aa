/*
 * Builds a printable certificate register for one shipping document. It lays out a header with the
 * document's external number and accounting date, supplier and recipient lines, an eleven-column
 * table with one row per shipping line, a note on where the original certificates are kept, and a
 * signature block. The supplier's name, tax number, address, director and accountant come from the
 * waybill settings chosen in the constructor by the document's address. Block and Header send each
 * new paragraph through CheckTemplate, which moves it out of the document body into a pending
 * template whenever one is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory;

namespace DrateMex.Net.Client.Models.Print
{
    public class CertificateRegistry : BaseDocumentForExpenseDoc
    {
        /// <summary>
        /// Waybill settings for the shipping document's address. They supply every supplier detail
        /// and signatory name that BuildDoc prints.
        /// </summary>
        private WaybillSettings settings;
        /// <summary>
        /// Pending template that collects paragraphs. While it is non-null, CheckTemplate diverts
        /// new headers and blocks into it instead of the document body.
        /// </summary>
        private DocumentTemplate template;
        private ShippingDoc sourceDoc;

        public CertificateRegistry(ShippingDoc sourceDoc, Settings settings) : base(sourceDoc, true)
        {
            Name = "Протокол согласования цен";
            // The page width of 1069 exceeds the height of 756, giving a landscape page with a
            // 29-unit margin on every side.
            doc.PagePadding = new Thickness(29);
            ((IDocumentPaginatorSource) this.doc).DocumentPaginator.PageSize = new Size(1069, 756);
            this.sourceDoc = sourceDoc;
            // First throws InvalidOperationException when no waybill settings belong to the
            // document's address, so such a shipping document cannot be turned into a register.
            this.settings = settings.Waybills.First(x => x.BelongsToAddress.Id == sourceDoc.Address.Id);

            // Plain text blocks print at size 10 with 3 units above and below.
            BlockStyle = new Style(typeof(Paragraph))
            {
                Setters =
                {
                    new Setter(Control.FontSizeProperty, 10D),
                    new Setter(System.Windows.Documents.Block.MarginProperty,
                        new Thickness(0, 3, 0, 3)),
                }
            };
            // Header runs keep the inherited header style but override the size to 14 and the
            // weight to normal.
            HeaderStyle = new Style(typeof(Run), HeaderStyle)
            {
                Setters =
                {
                    new Setter(Control.FontSizeProperty, 14D),
                    new Setter(Control.FontWeightProperty, FontWeights.Normal),
                    new Setter(System.Windows.Documents.Block.MarginProperty,
                        new Thickness(0, 0, 0, 0)),
                }
            };

            //данные таблицы
            TableHeaderStyle = new Style(typeof(TableCell),
                TableHeaderStyle)
            {
                Setters =
                {
                    new Setter(Control.FontSizeProperty, 10D),
                }
            };
            // Body cells, like the table headers above, keep their inherited style and only change
            // the size to 10.
            CellStyle = new Style(typeof(TableCell),
                CellStyle)
            {
                Setters =
                {
                    new Setter(Control.FontSizeProperty, 10D),
                }
            };
        }
        

        protected override void BuildDoc()
        {
            // The accounting date uses the short-date pattern of the current culture.
            Header($"Реестр сертификатов к документу {sourceDoc.ExternalNumberdoc} от {sourceDoc.AccountingDate:d}");
            Block("Поставщик: " + settings.FullName + " ИНН " + settings.Inn);
            Block("Получатель: " + sourceDoc.ShipTo.FullName + " ИНН " + sourceDoc.ShipTo.Inn);
            // Eleven columns; each row built below must supply exactly eleven values in this
            // order.
            var columns = new[] {new PrintColumn("№ пп", 28), 
                new PrintColumn("Товар", 150),
                new PrintColumn("Производитель", 150),
                new PrintColumn("Серия", 80),
                new PrintColumn("№ сертификата", 100),
                new PrintColumn("Дата выдачи", 80),
                new PrintColumn("Кем выдан", 80),
                new PrintColumn("Срок годности", 80),
                new PrintColumn("№ регионального сертификата", 80),
                new PrintColumn("Дата выдачи регионального сертификата", 80),
                new PrintColumn("Примечание", 80)
                };

            // Rows are numbered from 1 using the zero-based line index. The null entries leave the
            // issuer, both regional certificate cells and the note blank. A missing issue or
            // expiry date also yields an empty cell through the null-conditional call.
            var products = sourceDoc.Lines.Select((shippingLine, index) => new object[]
            {
                index + 1,
                shippingLine.Product,
                shippingLine.Producer,
                shippingLine.SerialNumber,
                shippingLine.Certificates,
                shippingLine.CertificateIssuedAt?.ToShortDateString(),
                null,
                shippingLine.Exp?.ToString("d"),
                null,
                null,
                null
            });
            BuildTable(products, columns);

            // The supplier's address comes from the same waybill settings as the name.
            Block("Оригиналы сертификатов находятся у поставщика " + settings.FullName + " " + settings.Address);

            // Lays out the signature block as a grid. The left column holds the director's sign
            // line above the individual entrepreneur's, and a centred "М. П." label sits beside
            // them across both rows. The right column holds the accountant's sign line above a
            // 430-wide underlined field, captioned for the entrepreneur's registration certificate
            // details.
            doc.Blocks.Add(new BlockUIContainer(GridHelper.Cell(new Grid().Cell(0, 0,
                    InvoiceDocument.SingBlock("Руководитель организации\r\nили иное уполномоченное лицо", 
                        settings.Director))
                .Cell(1, 0, InvoiceDocument.SingBlock("Индивидуальный предприниматель"))
                .RowSpan(0, 1, 2, new Label
                {
                    FontFamily = new FontFamily("Arial"),
                    FontSize = 12,
                    Content = "М. П.",
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                }), 0, 2, InvoiceDocument.SingBlock("Главный бухгалтер\r\nили иное уполномоченное лицо", 
                        settings.Accountant))
                .Cell(1, 2, new Grid().Cell(0, 0, new Label
                    {
                        Width = 430,
                        BorderBrush = Brushes.Black,
                        BorderThickness = new Thickness(0, 0, 0, 1),
                        SnapsToDevicePixels = true
                    }).Cell(1, 0, new Label
                {
                    FontFamily = new FontFamily("Arial"),
                    FontSize = 9,
                    Content = new TextBlock
                    {
                        Text = "(реквизиты свидетельства о государственной регистрации\r\n" +
                               "индивидуального предпринимателя)",
                        TextAlignment = TextAlignment.Center,
                        TextWrapping = TextWrapping.Wrap
                    },
                    HorizontalAlignment = HorizontalAlignment.Center
                }))));
        }

        public override FrameworkContentElement GetFooter(int page, int pageCount)
        {
            // The page number arrives zero-based, so the first page of three prints as 1 of 3. The
            // print time is taken when the footer is created, formatted as day.month.year
            // hours:minutes.
            return new Paragraph(new Run($"страница {page + 1} из {pageCount}, время печати {DateTime.Now:dd.MM.yyyy HH:mm}"))
            {
                FontFamily = new FontFamily("Arial"),
                FontSize = 8
            };
        }

        /// <summary>
        /// Creates the paragraph through the base class, then lets CheckTemplate divert it into a
        /// pending template.
        /// </summary>
        protected override Paragraph Block(string text, Style style = null)
        {
            var paragraph = base.Block(text);
            CheckTemplate(paragraph);
            return paragraph;
        }

        /// <summary>
        /// Applies the same diversion as Block, but to headers.
        /// </summary>
        public override Paragraph Header(string text)
        {
            var paragraph = base.Header(text);
            CheckTemplate(paragraph);
            return paragraph;
        }

        /// <summary>
        /// With no pending template, the paragraph stays where the base method placed it. Otherwise
        /// it is removed from the document and handed to Stash.
        /// </summary>
        private void CheckTemplate(Paragraph block)
        {
            if (template != null) {
                doc.Blocks.Remove(block);
                Stash(block);
            }
        }

        /// <summary>
        /// откладывает страницу на момент завершения печати таблицы что бы
        /// не перемешивать страницы таблицы и страницы с текстом
        /// </summary>
        /// <param name="element"></param>
        private void Stash(FrameworkContentElement element)
        {
            // Once the template reports it is ready, its parts are added to the document as one
            // block. The template is then cleared so that later paragraphs go straight to the
            // document again.
            template.Parts.Add(element);
            if (template.IsReady) {
                doc.Blocks.Add(template.ToBlock());
                template = null;
            }
        }
    }
}
