/*
 * Lays out a printable act that moves goods into a quarantine zone. QuarantineAct.BuildDoc writes
 * the address, a centred title with the document number and date, and the sender, receiver, reason
 * and supplier-document lines. It then adds an eleven-column table of the lines with a totals row,
 * a count and sum summary, and two signature areas. The private helpers build the Arial labels and
 * the signature grids, which use underline cells with small captions. TagHelper adds an extension
 * that pins an element at given Canvas coordinates and puts it into the canvas's children.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Parts;
using Common.Tools;
using Grid = System.Windows.Controls.Grid;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Label = System.Windows.Controls.Label;
using TextAlignment = System.Windows.TextAlignment;

namespace DrateMex.Net.Client.Models.Print
{
    public static class TagHelper
    {
        /// <summary>
        /// Canvas.Left and Canvas.Top are attached properties read by the parent canvas during
        /// layout, so they are set on the element itself; the cast to Panel reaches the Children
        /// collection.
        /// </summary>
        public static void Add(this Canvas self, double left, double top, UIElement el)
        {
            el.SetValue(Canvas.LeftProperty, left);
            el.SetValue(Canvas.TopProperty, top);
            ((Panel)self).Children.Add(el);
        }
    }

    public class QuarantineAct : BaseDocumentForExpenseDoc
    {
        private QuarantineDoc _quarantineDoc;
        private QuarantineLine[] _items;

        public QuarantineAct(QuarantineDoc quarantineDoc, QuarantineLine[] items):base (quarantineDoc, false)
        {
            _quarantineDoc = quarantineDoc;
            _items = items;
        }

        protected override void BuildDoc()
        {
            Landscape();

            doc.Blocks.Add(new BlockUIContainer(LabelWithoutBorder(_quarantineDoc.Address.NameExt, 12, System.Windows.HorizontalAlignment.Left)));
            var header = Header("Перемещение в карантин № " + _quarantineDoc.NumberDoc + " от " + _quarantineDoc.Date.ToShortDateString());
            header.TextAlignment = TextAlignment.Center;
            doc.Blocks.Add(new BlockUIContainer(LabelWithoutBorder($"Адрес отправителя: {_quarantineDoc.Address.NameExt}", 12, System.Windows.HorizontalAlignment.Left)));
            // The receiver line reuses the sender's address with a suffix naming the quarantine
            // zone.
            doc.Blocks.Add(new BlockUIContainer(LabelWithoutBorder($"Адрес получателя : {_quarantineDoc.Address.NameExt} - карантинная зона", 12, System.Windows.HorizontalAlignment.Left)));
            doc.Blocks.Add(new BlockUIContainer(LabelWithoutBorder($"Документ основание : {_quarantineDoc.Reason}", 12, System.Windows.HorizontalAlignment.Left)));
            doc.Blocks.Add(new BlockUIContainer(LabelWithoutBorder($"Документ поступление : {_quarantineDoc.SupplierDocNumber}", 12, System.Windows.HorizontalAlignment.Left)));
            
            // Widths total 40 + 200 + 100 + 60 + 50 + 6 × 85 = 960. Each row array below must keep
            // these eleven positions in this order.
            var columns = new PrintColumn[]
            {
                new PrintColumn("№", 40),
                new PrintColumn("Наименование товара", 200)  ,
                new PrintColumn("Серия", 100),
                new PrintColumn("Кол-во", 60),
                new PrintColumn("Ед. изм.", 50)  ,
                new PrintColumn("Цена розничная", 85)  ,
                new PrintColumn("Сумма розничная", 85)  ,
                new PrintColumn("Цена поставщика без НДС", 85)  ,
                new PrintColumn("Сумма поставщика без НДС", 85)  ,
                new PrintColumn("Цена поставщика с НДС", 85)  ,
                new PrintColumn("Сумма поставщика с НДС", 85)  ,
            };

            // The zero-based Select index becomes a one-based row number, and the unit column is
            // left null in every row. ToList is needed so the totals row can be appended.
            var rows = _items.Select((o, i) =>
                    new object[]
                    {
                        i += 1,
                        o.Product,
                        o.SerialNumber,
                        o.Quantity,
                        null,
                        o.RetailCost,
                        o.RetailSum,
                        o.SupplierCostWithoutNds,
                        o.SupplierSumWithoutNds,
                        o.SupplierCost,
                        o.SupplierSum
                    }).ToList();

            // The totals row puts its label in the retail-price column at position 5 and its sums
            // at positions 6, 8 and 10: the retail sum, then the supplier sums without and with
            // VAT. The price columns stay null. For two lines with RetailSum 10 and 15, position 6
            // shows 25.
            rows.Add(new object[] {null, null, null, null, null, "Итого:", _items.Sum(x => x.RetailSum), null,
                _items.Sum(x => x.SupplierSumWithoutNds), null, _items.Sum(x => x.SupplierSum)});

            var table = BuildTable(rows, columns);

            doc.Blocks.Add(new BlockUIContainer(LabelWithoutBorder($"Всего наименований :  {_items.Count()}", 12, System.Windows.HorizontalAlignment.Left)));
            // The supplier sum with VAT is computed twice: once for the figure, and once cast to
            // double for RusCurrency.Str, whose result fills the amount-in-words part of the
            // label.
            doc.Blocks.Add(new BlockUIContainer(LabelWithoutBorder($"На сумму :  {_items.Sum(x => x.SupplierSum)}    Сумма прописью : {RusCurrency.Str((double)_items.Sum(x => x.SupplierSum))}", 12, System.Windows.HorizontalAlignment.Left)));


            // Two signature blocks share row 0, in columns 0 and 1. Their whitespace-only
            // arguments pad the caption and leave an empty caption under each line.
            doc.Blocks.Add(new BlockUIContainer(new Grid().Cell(0, 0, SingBlock("             Отпустил ",
                "                                                   ")).Cell(0, 1, SingBlock("             Получил ", "                                                    "))));
           
            // The second grid stacks the two officer signature rows in rows 0 and 1 of one column.
            doc.Blocks.Add(new BlockUIContainer(new Grid().Cell(0, 0, SingBlock("Руководитель организации"))
                .Cell(1, 0, SingBlock("Главный бухгалтер"))));
        }

        /// <summary>
        /// Wraps the text in a TextBlock so long strings wrap. The 8-point default is overridden
        /// with 12 by every call in this file.
        /// </summary>
        private static Label LabelWithoutBorder(string text, double fontsize = 8, HorizontalAlignment horizontalAlignment = System.Windows.HorizontalAlignment.Left)
        {
            var label = new Label
            {
                Content = new TextBlock
                {
                    FontFamily = new FontFamily("Arial"),
                    FontSize = fontsize,
                    Text = text,
                    TextWrapping = TextWrapping.Wrap
                },
                HorizontalContentAlignment = horizontalAlignment
            };
            return label;
        }

        /// <summary>
        /// Builds a 2×2 grid. The caption sits in an auto-width column, an empty label with only a
        /// bottom border draws the signature line across the star column, and the signature text is
        /// centred beneath it in row 1.
        /// </summary>
        private static Grid SingBlock(string text, string signature)
        {
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            grid.Cell(0, 0, new Label() { Content = new TextBlock { FontFamily = new FontFamily("Arial"), FontSize = 12, Text = text, TextWrapping = TextWrapping.Wrap } });
            grid.Cell(0, 1, new Label
            {
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(0, 0, 0, 1),
                SnapsToDevicePixels = true,
            });
            grid.Cell(1, 1, new Label() { FontFamily = new FontFamily("Arial"), FontSize = 9, Content = signature, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });

            return grid;
        }

        /// <summary>
        /// Builds a three-column grid: the name in a 200-wide text block, an 87-wide underline
        /// captioned "(подпись)", and a 350-wide underline captioned "(ф.и.о.)". Each caption sits
        /// in row 1 under its line.
        /// </summary>
        private static Grid SingBlock(string name)
        {
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            grid.Cell(0, 0, new Label() { Content = new TextBlock { FontFamily = new FontFamily("Arial"), FontSize = 12, Text = name, TextWrapping = TextWrapping.Wrap, Width= 200} });
            grid.Cell(0, 1, new Label
            {
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(0, 0, 0, 1),
                SnapsToDevicePixels = true,Width =87,Margin=new Thickness(5,0,5,0)
            });
            grid.Cell(1, 1, new Label() { FontFamily = new FontFamily("Arial"), FontSize = 9, Content = "(подпись)", HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
            grid.Cell(0, 2, new Label
            {
                BorderBrush = Brushes.Black,Width=350,
                BorderThickness = new Thickness(0, 0, 0, 1),
                SnapsToDevicePixels = true,
                Margin = new Thickness(5, 0, 5, 0)
            });
            grid.Cell(1, 2, new Label() { FontFamily = new FontFamily("Arial"), FontSize = 9, Content = "(ф.и.о.)", HorizontalAlignment = System.Windows.HorizontalAlignment.Center });

            return grid;
        }
    }
}
