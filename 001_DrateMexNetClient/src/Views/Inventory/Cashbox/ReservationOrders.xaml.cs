/*
 * Reservation orders view that styles the Items grid and Legend by ReservationOrder and clears the
 * search box whenever it gains focus. It calls Model.Enter on an Enter key or a double-click in
 * the grid and passes the result to LogResult.
 */
namespace DrateMex.Net.Client.Views.Inventory.Cashbox
{
    using System.Windows.Input;
    using DrateMex.Net.Client.Helpers;
    using DrateMex.Net.Client.ViewModels.Inventory.Cashbox;

    public partial class ReservationOrders
    {
        public ReservationOrders()
        {
            InitializeComponent();
            StyleHelper
                .ApplyStyles(typeof(ReservationOrder), Items, System.Windows.Application.Current.Resources, Legend);
        }

        public DrateMex.Net.Client.ViewModels.Inventory.Cashbox.ReservationOrders Model => DataContext as DrateMex.Net.Client.ViewModels.Inventory.Cashbox.ReservationOrders;

        private void SearchText_GotFocus(object sender, System.EventArgs e)
        {
            // Every focus empties the box, discarding typed text, and the black brush replaces the
            // colour set in XAML.
            SearchText.Text = "";
            SearchText.Foreground = System.Windows.Media.Brushes.Black;
        }

        private void Items_Keydown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                Model.Enter().LogResult();
        }

        /// <summary>
        /// Same call as the Enter key, so both gestures act alike.
        /// </summary>
        private void Items_DowbleClick(object sender, MouseButtonEventArgs e)
        {
            Model.Enter().LogResult();
        }
    }
}
