/*
 * Code-behind for a search view: once the XAML loads, the Lines grid gets its columns from
 * DataGridHelper with the drugstore flag set.
 */
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Views.Inventory
{
    ///<summary>
    ///Логика взаимодействия для QuarantineLineSearchView.xaml
    ///</summary>
    public partial class QuarantineLineSearchView : UserControl
    {
        public QuarantineLineSearchView()
        {
            InitializeComponent();
            DataGridHelper.BuildProductSearhColumns(Lines, drugstore: true);
        }
    }
}
