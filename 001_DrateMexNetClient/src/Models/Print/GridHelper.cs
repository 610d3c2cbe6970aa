/*
 * Builds WPF Grid layouts through chained placement calls, lists a DataGrid's visible bound
 * columns in on-screen order, and holds six text fields for printing a reassessment act, loaded
 * from a text file. Cell, ColSpan and RowSpan each add the element, attach its grid position and
 * may grow the row and column definitions by one auto-sized entry, returning the same grid for
 * chaining.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace DrateMex.Net.Client.Models.Print
{
    public static class GridHelper
    {
        public static Grid Cell(this Grid grid, int row, int col, UIElement el)
        {
            grid.Children.Add(el);
            el.SetValue(Grid.RowProperty, row);
            el.SetValue(Grid.ColumnProperty, col);

            // Adds one auto-sized row whenever row differs from the current last row index, at
            // most one per call. Example: on an empty grid, row 0 gives |0-1-0| = 1 and adds a
            // row; a second call with row 0 gives 0 and adds none; row 1 then gives 1 and adds a
            // second row.
            var delta = Math.Abs(grid.RowDefinitions.Count - 1 - row);
            if (delta > 0) {
                grid.RowDefinitions.Add(new RowDefinition {
                    Height = GridLength.Auto
                });
            }

            // Same single-step rule, applied to columns against col.
            delta = Math.Abs(grid.ColumnDefinitions.Count - 1 - col);
            if (delta > 0) {
                grid.ColumnDefinitions.Add(new ColumnDefinition {
                    Width = GridLength.Auto
                });
            }

            return grid;
        }

        public static Grid ColSpan(this Grid grid, int row, int col, int span, UIElement el)
        {
            grid.Children.Add(el);
            el.SetValue(Grid.RowProperty, row);
            el.SetValue(Grid.ColumnProperty, col);
            // The span is set only on the element; definitions grow only from the starting row and
            // column, by the same rule as Cell.
            el.SetValue(Grid.ColumnSpanProperty, span);

            var delta = Math.Abs(grid.RowDefinitions.Count - 1 - row);
            if (delta > 0) {
                grid.RowDefinitions.Add(new RowDefinition {
                    Height = GridLength.Auto
                });
            }

            delta = Math.Abs(grid.ColumnDefinitions.Count - 1 - col);
            if (delta > 0) {
                grid.ColumnDefinitions.Add(new ColumnDefinition {
                    Width = GridLength.Auto
                });
            }
            return grid;
        }

        public static Grid RowSpan(this Grid grid, int row, int col, int span, UIElement el)
        {
            grid.Children.Add(el);
            el.SetValue(Grid.RowProperty, row);
            el.SetValue(Grid.ColumnProperty, col);
            // As in ColSpan, only the starting row and column drive growth of the definitions.
            el.SetValue(Grid.RowSpanProperty, span);

            var delta = Math.Abs(grid.RowDefinitions.Count - 1 - row);
            if (delta > 0) {
                grid.RowDefinitions.Add(new RowDefinition {
                    Height = GridLength.Auto
                });
            }

            delta = Math.Abs(grid.ColumnDefinitions.Count - 1 - col);
            if (delta > 0) {
                grid.ColumnDefinitions.Add(new ColumnDefinition {
                    Width = GridLength.Auto
                });
            }
            return grid;
        }

        public static DataGridBoundColumn[] VisibleColumns(System.Windows.Controls.DataGrid grid)
        {
            // Only DataGridBoundColumn instances are kept, so other column kinds are dropped;
            // sorting by DisplayIndex follows any user reordering, and Hidden or Collapsed columns
            // are excluded.
            return  grid.Columns.OfType<DataGridBoundColumn>()
                .OrderBy(c => c.DisplayIndex)
                .Where(c => c.Visibility == Visibility.Visible)
                .ToArray();
        }
    }

    [Description("Настройка печати Акта переоценки")]
    public class ReassessmentActDocumentSettings
    {
        public ReassessmentActDocumentSettings()
        {
            try {
                // The path is relative to the current working directory and is read as code page
                // 1251; line order fixes which property each line fills.
                var lines = File.ReadAllLines("ReassesmentActSettings.txt", Encoding.GetEncoding(1251));
                ChairmanCommission = lines[0];
                Member1Commission = lines[1];
                Member2Commission = lines[2];
                BasisAct = lines[3];
                FinanciallyResponsible1 = lines[4];
                FinanciallyResponsible2 = lines[5];
            }
            catch {
            }
        }
        
        [Display(Name = "Председатель комисии (Ф.И.О.)")]
        public string ChairmanCommission { get; set; }
        [Display(Name = "Члены комисии: 1 (Ф.И.О.)")]
        public string Member1Commission { get; set; }
        [Display(Name = "Члены комисии: 2 (Ф.И.О.)")]
        public string Member2Commission { get; set; }
        [Display(Name = "На основании (наименование документа, номер, дата)")]
        public string BasisAct { get; set; }
        [Display(Name = "Материально ответственные лица: 1 (Ф.И.О.)")]
        public string FinanciallyResponsible1 { get; set; }
        [Display(Name = "Материально ответственные лица: 2 (Ф.И.О.)")]
        public string FinanciallyResponsible2 { get; set; }
    }
}
