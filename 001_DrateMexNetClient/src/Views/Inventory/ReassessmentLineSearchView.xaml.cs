/*
 * Code-behind for a search view: after loading, the Lines grid takes its columns from
 * DataGridHelper with the drugstore flag set.
 */
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Views.Inventory
{
    /// <summary>
    /// Логика взаимодействия для ReassessmentLineSearchView.xaml
    /// </summary>
    public partial class ReassessmentLineSearchView : UserControl
    {
        public ReassessmentLineSearchView()
        {
            InitializeComponent();
            DataGridHelper.BuildProductSearhColumns(Lines, drugstore: true);
        }
    }
}
