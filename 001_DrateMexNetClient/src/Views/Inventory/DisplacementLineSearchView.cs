/*
 * Sets up the Lines search grid. Two extra columns, showing each row's document sender and
 * recipient address names, are built here. They are passed with the grid to a shared helper that
 * builds the product search columns.
 */
namespace DrateMex.Net.Client.Views.Inventory
{
    using DrateMex.Net.Client.Controls;
    using DrateMex.Net.Client.Helpers;
    using System.Windows.Controls;
    using System.Windows.Data;

    /// <summary>
    /// Interaction logic for DisplacementLineSearchView.xaml
    /// </summary>
    public partial class DisplacementLineSearchView : UserControl
    {
        public DisplacementLineSearchView()
        {
            InitializeComponent();
            // Both columns have a star width of 20. They therefore split their space equally with
            // each other, in proportion to any other star-sized columns.
            var leftColumns = new DataGridTextColumn[] {
                new DataGridTextColumnEx {
                    Header = "Отправитель",
                    Binding = new Binding("Doc.SrcAddressName"),
                    Width = new DataGridLength(20, DataGridLengthUnitType.Star),
                },
                new DataGridTextColumnEx {
                    Header = "Получатель",
                    Binding = new Binding("Doc.DstAddressName"),
                    Width = new DataGridLength(20, DataGridLengthUnitType.Star),
                }
            };
            DataGridHelper.BuildProductSearhColumns(
                Lines,
                leftColumns);
        }
    }
}
