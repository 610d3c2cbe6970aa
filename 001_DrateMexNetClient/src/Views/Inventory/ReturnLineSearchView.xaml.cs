/*
 * Code-behind for a search view whose Lines grid gets the helper's columns, drugstore flag set,
 * plus one column showing each row's Doc.SupplierName.
 */
using System.Windows.Controls;
using System.Windows.Data;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Views.Inventory
{
    ///<summary>
    ///Логика взаимодействия для ReturnLineSearchView.xaml
    ///</summary>
    public partial class ReturnLineSearchView : UserControl
    {
        public ReturnLineSearchView()
        {
            InitializeComponent();
            var columns = new[] {
                new DataGridTextColumnEx {
                    Header = "Поставщик",
                    Binding = new Binding("Doc.SupplierName"),
                    Width = new DataGridLength(20, DataGridLengthUnitType.Star)
                }
            };
            DataGridHelper.BuildProductSearhColumns(Lines, columns, drugstore: true);
        }
    }
}
