/*
 * Prints a landscape register of maximum drug prices: a bold centred title followed by a
 * sixteen-column table with one row per item passed to the constructor. Each row takes name, form,
 * producer, quantity, cost and markup figures from the item itself. The registration number, date,
 * barcode and ATX code come from the item's MaxProducerCost.
 */
using System.Linq;
using System.Windows.Documents;

namespace DrateMex.Net.Client.Models.Print
{
    public class CustomMaxProduserCostDocument : BaseDocument
    {
        private CustomMaxProduserCost[] _items;
        public CustomMaxProduserCostDocument(CustomMaxProduserCost[] items)
        {
            // Margins are 36 left, 29 top, 50 right and 29 bottom, in Thickness order.
            doc.PagePadding = new System.Windows.Thickness(36, 29, 50, 29);
            _items = items;
            Landscape();
        }

        protected override void BuildDoc()
        {
            var name = "Реестр цен на ЖНВЛП";
            doc.Blocks.Add(new Paragraph(new Run(name)) { FontWeight = System.Windows.FontWeights.Bold, 
                FontSize = 16, TextAlignment = System.Windows.TextAlignment.Center});
            // Column widths add up to 965. The row values below must follow exactly this order.
            PrintColumn[] columns = new[] { 
                new PrintColumn("МНН", 100),
                 new PrintColumn("Торговое наименование", 100),
                new PrintColumn("Лекарственная форма, дозировка, упаковка (полная)", 100),
                new PrintColumn("Владелец РУ/производитель/упаковщик/Выпускающий контроль", 90),
                new PrintColumn("Количество в потреб. упаковке", 40),
                new PrintColumn("Предельная цена руб. без НДС", 50),
                new PrintColumn("Цена указана для первич. упаковки", 40),
                new PrintColumn("№ РУ", 50),
                new PrintColumn("Дата регистрации цены (№ решения)", 50),
                new PrintColumn("Штрих-код (EAN13)", 70),
                new PrintColumn("АТХ", 40),
                 new PrintColumn("% Оптовой надбавки", 40),
                new PrintColumn("Предельная оптовая цена", 50),
                new PrintColumn("% Розн-ой надбавки", 40),
                new PrintColumn("Предельная розничная цена без НДС", 50),
                new PrintColumn("Макс. розничная цена с учетом НДС", 55)
            };

            // The items array must be non-null, since Select throws on a null source. Each item's
            // MaxProducerCost must be non-null as well, or building its row throws
            // NullReferenceException. The primary-pack column is always printed empty.
            var rows = _items.Select((o, i) => 
                new object[]
                {
                    o.MNN,
                    o.Catalog.Name,
                    o.Form,
                    o.Producer,
                    o.Quantity,
                    o.Cost,
                    null,
                    o.MaxProducerCost.RegNr,
                    o.MaxProducerCost.RegDate,
                    o.MaxProducerCost.EAN13,
                    o.MaxProducerCost.ATX,
                    o.WholesaleMarkup,
                    o.MaxWholesaleCost,
                    o.RetailMarkup,
                    o.MaxRetailCostWithoutNDS,
                    o.MaxRetailCost
                });

            // Each table row holds sixteen values, matching the column count.
            var table = BuildTable(rows, columns);
        }
    }
}
