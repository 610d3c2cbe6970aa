/*
 * Builds the report grid's columns whenever the DataContext changes: bonus columns only when the
 * cashier's mode has its app flag set, then total columns.
 */
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory;

namespace DrateMex.Net.Client.Views.Inventory
{
    public partial class CashiersReport
    {
        public CashiersReport()
        {
            InitializeComponent();

            DataContextChanged += (sender, args) => {
                if (Model == null) {
                    return;
                }
                // CashierId -1 pairs with the desktop flag and positive ids with the frontend
                // flag, so 0 or any other negative id never gets bonus columns.
                if ((Model.CashierId == -1 && Model.App.ShowDesktopMotivationReport)
                    || (Model.CashierId > 0 && Model.App.ShowFrontendMotivationReport)) {
                    Items.BuildBonusColumns();
                }

                Items.BuildTotalColumns(Total, true);
            };
        }

        public ViewModels.Inventory.CashiersReport Model => DataContext as ViewModels.Inventory.CashiersReport;
    }
}
