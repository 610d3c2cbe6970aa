using System.Linq;
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Print;
using Common.Tools;

namespace DrateMex.Net.Client.Views.Inventory
{
    public partial class SelectTag : UserControl
    {
        public SelectTag()
        {
            InitializeComponent();
            // The unlabelled checkbox column goes first. Its header sets Selected on every
            // TagPrintable in the grid to the header's value; a ticked cell sets its row's Selected.
            Items.Columns.Insert(0,
                DataGridHelper.CheckBoxColumn("", nameof(TagPrintable.Selected),
                    x => Items.Items.OfType<TagPrintable>().Each(y => y.Selected = x)));
        }
    }
}
