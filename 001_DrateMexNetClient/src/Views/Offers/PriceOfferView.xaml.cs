/*
 * Code-behind for the price offer grid. It makes the grid editable, sizes its columns and styles
 * its legend. It keeps the overlay panel at most 70% of the grid's height and shows or drops the
 * "Макс.розн.цена" column depending on the view model's SendRetailMarkup setting. It also shows a
 * promotion popup while the mouse is over a promoted offer's row.
 */
namespace DrateMex.Net.Client.Views.Offers
{
    using System;
    using DrateMex.Net.Client.Controls;
    using DrateMex.Net.Client.Controls.Behaviors;
    using DrateMex.Net.Client.Helpers;
    using DrateMex.Net.Client.Models;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using ViewModels.Offers;
    using Application = System.Windows.Application;

    public partial class PriceOfferView : UserControl
    {
        public PriceOfferView()
        {
            InitializeComponent();
            new Editable().Attach(Offers);
            DataGridHelper.CalculateColumnWidths(Offers);
            ApplyStyles();

            // The binding follows the grid's ActualHeight, so a 500-pixel grid caps the overlay at
            // 350.
            BindingOperations.SetBinding(OfferOverlayPanel, MaxHeightProperty, new Binding("ActualHeight") {
                Source = Offers, Converter = new LambdaConverter<double>(d => d * 0.7)
            });

            // This runs on every DataContext change, but only a PriceOfferViewModel triggers the
            // column check.
            DataContextChanged += (sender, args) => {
                var model = DataContext as PriceOfferViewModel;
                if (model != null) {
                    var column = Offers.FindColumn("Макс.розн.цена");
                    if (model.App.SendRetailMarkup) {
                        column.Visibility = Visibility.Visible;
                    }
                    else {
                        Offers.Columns.Remove(column);
                    }
                }
            };
        }

        private void Row_MouseEnter(object sender, MouseEventArgs e)
        {
            // The popup is closed first, so moving onto a row without a promotion does not leave
            // the previous row's popup showing.
            PromotionPopup.IsOpen = false;
            var row = e.Source as DataGridRow;
            if (row?.DataContext is Offer offer && offer.IsMarketingPromotion) {
                PromotionPopup.Child = offer.Promotion.BuildToolTip();
                PromotionPopup.PlacementTarget = row;
                PromotionPopup.IsOpen = true;
            }
        }

        private void Row_MouseLeave(object sender, MouseEventArgs e)
        {
            PromotionPopup.IsOpen = false;
        }

        public void ApplyStyles()
        {
            // LegendOffer styles from the application resources are applied to both the grid and
            // the legend.
            StyleHelper.ApplyStyles(typeof(LegendOffer), Offers, Application.Current.Resources, Legend);
        }
    }
}
