/*
 * Prints the visible columns of a DataGrid as a table after fitting them into a fixed 733-unit
 * width. Five known columns keep fixed widths. The product column gets three shares and every
 * other column one share of the width that remains. The computed widths, keyed by binding path,
 * are read back when header print columns are created. They also decide whether the producer
 * header is wrapped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using ReactiveUI;

namespace DrateMex.Net.Client.Models.Print
{
    public class DefectusReportDocument : TableDoc
    {
        DataGrid grid;
        /// <summary>
        /// Fixed widths by binding path, applied only to columns that are currently visible.
        /// </summary>
        Dictionary<string, int> colWidthFixed;
        /// <summary>
        /// Widths for the current build, rebuilt on every BuildDoc call. Every visible column must
        /// bind through a Binding with a distinct path, or the casts or the Add calls throw.
        /// </summary>
        Dictionary<string, int> colWidthCurrent;

        public DefectusReportDocument(DataGrid grid) : base("Дефектурный журнал", grid)
        {
            this.grid = grid;
            doc.PagePadding = new Thickness(29, 29, 50, 29);
            TableHeaderStyle = new Style(typeof(TableCell), TableHeaderStyle) {
                Setters = {
                    new Setter(TextElement.FontSizeProperty, 13D),
                }
            };

            TableStyle = new Style(typeof(Table), TableStyle) {
                Setters = {
                    new Setter(TextElement.FontSizeProperty, 10D)
                }
            };

            colWidthFixed = new Dictionary<string, int>
            {
                {"Quantity", 58},
                {"InternetOrderQuantity", 55},
                {"StockQuantity", 46},
                {"SupplierCost", 53},
                {"Multiplicity", 43}
            };
        }

        protected override void BuildDoc()
        {
            colWidthCurrent = new Dictionary<string, int>();
            var columns = GridHelper.VisibleColumns(grid).ToList();
            foreach (var item in colWidthFixed) {
                if (columns.Any(c => ((Binding)c.Binding).Path.Path == item.Key))
                    colWidthCurrent.Add(item.Key, item.Value);
            }
            // Example: with all five fixed columns visible they take 255, leaving 478. If Product
            // and one other column remain, the share count is 2 + 2 = 4, so a share is 119.5.
            // After truncation, Product gets 358 and the other column gets 119.
            var availableColumnWidth = 733D;
            availableColumnWidth -= colWidthCurrent.Sum(i => i.Value);
            //Количество столбцов для которых предварительно не указана ширина      
            int columCountWithLinkWidth = columns.Count - colWidthCurrent.Count;
            // Product counts as three shares, hence the two extra.
            if (columns.Any(c => ((Binding)c.Binding).Path.Path == "Product"))
                columCountWithLinkWidth += 2;

            //Ширина одного столбца
            double part = availableColumnWidth / (double)columCountWithLinkWidth;
            columns.Where(c => !colWidthCurrent.Keys.Contains(((Binding)c.Binding).Path.Path))
                .ToList()
                .ForEach(c => {
                    double width = (((Binding)c.Binding).Path.Path == "Product") ? part * 3 : part;
                    colWidthCurrent.Add(((Binding)c.Binding).Path.Path, (int)width);
                });

            base.BuildDoc();
        }

        protected override PrintColumn CreateHeaderPrintColumn(DataGridBoundColumn column, double normal)
        {
            // A path missing from the dictionary yields the default pair with value 0. Such a
            // column, or one whose computed width truncated to 0, falls back to its on-screen
            // width scaled by normal.
            var width = colWidthCurrent.FirstOrDefault(i => i.Key == ((Binding)column.Binding).Path.Path).Value;
            if (width == 0)
                width = (int)(column.ActualWidth * normal);

            return new PrintColumn(GetColumnHeader(column), width);
        }

        private string GetColumnHeader(DataGridBoundColumn column)
        {
            var name = ((Binding)column.Binding).Path.Path;
            // The producer header wraps when its width is under 110, including when no width was
            // recorded for it.
            if (name == "Producer" )
            {
                if (colWidthCurrent.FirstOrDefault(i => i.Key == name).Value < 110)
                    return "Производи\nтель";
            }

            // The fixed narrow columns get hand-broken headers so that they fit their fixed
            // widths.
            if (name == "SupplierCost")
                return "Сред\nняя цена\nпостав\nки";

            if (name == "StockQuantity")
                return "Оста\nток,\nшт";

            if (name == "Multiplicity")
                return "Крат\nность";

            return DataGridHelper.GetHeader(column);
        }
    }
}
