/*
 * Code-behind that adds bonus columns to the Lines grid when the bound view model asks for them.
 */
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Views.Inventory
{
    /// <summary>
    /// Логика взаимодействия для SaleCashierDetails.xaml
    /// </summary>
    public partial class SaleCashierDetails : UserControl
    {
        /// <summary>
        /// Null while DataContext is unset or holds another type, because the cast uses as.
        /// </summary>
        public ViewModels.Inventory.SaleCashierDetails Model => DataContext as ViewModels.Inventory.SaleCashierDetails;

        public SaleCashierDetails()
        {
            InitializeComponent();
            DataContextChanged += (sender, args) => {
                if (Model != null && Model.IsShowBonusColumn)
                    DataGridHelper.BuildBonusColumns(Lines);
            };
        }
    }
}
