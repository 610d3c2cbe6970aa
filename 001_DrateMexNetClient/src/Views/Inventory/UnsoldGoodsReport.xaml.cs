/*
 * Unsold goods report view that adds a leading print checkbox column and styles the Items grid. It
 * also builds a Total grid whose RetailCost column is left unbound.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels.Inventory;
using Common.Tools;

namespace DrateMex.Net.Client.Views.Inventory
{
    public partial class UnsoldGoodsReport
    {
        public UnsoldGoodsReport()
        {
            InitializeComponent();
            Items.Columns.Insert(0,
                DataGridHelper.CheckBoxColumn(
                    "Печать",
                    nameof(UnsoldGoodsLine.Print),
                    x => Items.Items.OfType<UnsoldGoodsLine>().Each(y => y.Print = x),
                    true));

            StyleHelper.ApplyStyles(
                typeof(UnsoldGoodsLine),
                Items,
                Application.Current.Resources,
                Legend);
            DataGridHelper.BuildTotalColumns(Items, Total);
            // Must follow BuildTotalColumns, and First throws if no column is bound to RetailCost.
            Total.Columns.OfType<DataGridBoundColumn>().First(
                x => x.Binding is Binding b
                    && b.Path.Path == "RetailCost").Binding = null;
        }
    }
}
