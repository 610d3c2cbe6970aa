/*
 * Dialog view model that lists the inventory lines with a positive difference (surplus) or a
 * negative one (shortage), and can export that list to an Excel workbook. The export follows the
 * grid: a column hidden in the view is dropped from both the header row and every data row, so
 * values stay under their titles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Models.Results;
using Caliburn.Micro;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	public class Inventory2Detail : SlimScreen
    {
        public Inventory2Detail(Inventory2Doc doc, bool surplus)
        {
            DisplayName = surplus ? "Излишки" : "Недостача";
            // Lines with a zero difference appear in neither mode.
            Items.Value = doc.Lines.Where(x => x.DifferenceQuantity > 0 && surplus
                                               || x.DifferenceQuantity < 0 && !surplus).ToList();
        }

        public NotifyValue<IList<Inventory2Line>> Items { get; set; }

        /// <summary>
        /// Keeps, in input order, each value whose key is missing from the map or marked visible;
        /// for example, if only Barcode is hidden, eleven entries yield ten.
        /// </summary>
        static object[] Remap(Tuple<string, object>[] objects, Dictionary<string, bool> dic)
        {
            return objects.Where(x => dic.ContainsKey(x.Item1) ? dic[x.Item1] : true).Select(x => x.Item2).ToArray();
        }

        public IResult ToExcel()
        {
            var visibilityDic = new Dictionary<string, bool>();
            // If the view has no grid named Items_Value, the map stays empty and every column is
            // exported.
            var table = GetControls(GetView()).SingleOrDefault(x => x.Name == "Items_Value");
            if (table != null) {
                // Keys are the columns' sort member paths, which must match the tuple keys below
                // for hiding to work; duplicate paths would make ToDictionary throw.
                visibilityDic = table.Columns.ToDictionary(x => x.SortMemberPath, x => x.Visibility == System.Windows.Visibility.Visible);
            }

            var header = new[] {
                Tuple.Create("Product", (object)"Товар"),
                Tuple.Create("Producer", (object)"Производитель"),
                Tuple.Create("SerialNumber", (object)"Серия"),
                Tuple.Create("Period", (object)"Срок годности"),
                Tuple.Create("Barcode", (object)"Штрихкод"),
                Tuple.Create("SupplierSum", (object)"Сумма закупки с НДС"),
                Tuple.Create("RetailCost", (object)"Цена розничная с НДС"),
                Tuple.Create("RetailSum", (object)"Сумма розничная с НДС"),
                Tuple.Create("Quantity", (object)"Кол - во по программе"),
                Tuple.Create("FactQuantityForEdit", (object)"Кол - во факт"),
                Tuple.Create("DifferenceQuantity", (object)"Кол - во разность"),
            };

            var headerValues = Remap(header, visibilityDic);

            // Builds each row with the same keys in the same order as the header, so filtered
            // values line up under their titles.
            var remap = new Func<Inventory2Line, object[]>(x => {
                var data = new[] {
                    Tuple.Create("Product", (object)x.Product),
                    Tuple.Create("Producer", (object)x.Producer),
                    Tuple.Create("SerialNumber", (object)x.SerialNumber),
                    Tuple.Create("Period", (object)x.Period),
                    Tuple.Create("Barcode", (object)x.Barcode),
                    Tuple.Create("SupplierSum", (object)x.SupplierSum),
                    Tuple.Create("RetailCost", (object)x.RetailCost),
                    Tuple.Create("RetailSum", (object)x.RetailSum),
                    Tuple.Create("Quantity", (object)x.Quantity),
                    Tuple.Create("FactQuantityForEdit", (object)x.FactQuantityForEdit),
                    Tuple.Create("DifferenceQuantity", (object)x.DifferenceQuantity),
                };

                return Remap(data, visibilityDic);
            });
            
            var book = new NPOI.HSSF.UserModel.HSSFWorkbook();
            var sheet = book.CreateSheet("Экспорт");
            var pos = 0;

            // The header goes to row 0 and pos becomes 1; the skip below makes it 3, so data
            // starts at row 3 after two empty rows.
            ExcelExporter.WriteRow(sheet, headerValues, pos++);
            pos += 2;
            pos = ExcelExporter.WriteRows(sheet, Items.Value.Select(remap), pos);
            return ExcelExporter.Export(book);
        }
    }
}
