/*
 * Code-behind for a view with an Items grid and an Offers grid. The constructor sets up editing,
 * column widths, styles and the overlay height for the offers area, and limits a time field to
 * digits. Once the control is loaded, it registers three grid row heights with the persister and
 * restores them.
 */
namespace DrateMex.Net.Client.Views.Inventory
{
    using DrateMex.Net.Client.Helpers;
    using Caliburn.Micro;
    using System;
    using System.ComponentModel.Composition;
    using System.Linq;
    using System.Reactive.Disposables;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Controls;
    using System.Windows.Data;
    using DrateMex.Net.Client.Config.Caliburn;
    using DrateMex.Net.Client.Controls.Behaviors;
    using DrateMex.Net.Client.Models;
    using DrateMex.Net.Client.ViewModels;
    using DrateMex.Net.Client.ViewModels.Inventory;
    using DataGrid = System.Windows.Controls.DataGrid;
    using Directory = System.IO.Directory;
    using Path = System.IO.Path;

    /// <summary>
    /// Interaction logic for DefectusReport.xaml
    /// </summary>
    public partial class DefectusReport : UserControl, IPersistable
    {
        public DefectusReport()
        {
            InitializeComponent();
            // This is created in the constructor, so Persister is already set when
            // RestoreAndTrackLayout runs on Loaded.
            Persister = new ViewPersister(this);
            new Editable().Attach(Offers);
            Offers.CalculateColumnWidths();
            // Limits the overlay panel to 70% of the offers grid's actual height and follows the
            // grid as it resizes. For example, 400 px gives a maximum of 280 px.
            BindingOperations.SetBinding(OfferOverlayPanel,
                FrameworkElement.MaxHeightProperty,
                new Binding("ActualHeight") { Source = Offers, Converter = new LambdaConverter<double>(v => v * 0.7)});
            ApplyStyles();
            TimeBegin.PreviewTextInput += KeepOnlyDigits;

            Loaded += RestoreAndTrackLayout;
        }

        public ViewPersister Persister { get; }

        public void ApplyStyles()
        {
            StyleHelper.ApplyStyles(typeof(DefectusReportLine), Items,
                Application.Current.Resources, Legend);
            StyleHelper.ApplyStyles(typeof(Offer), Offers,
                Application.Current.Resources, Legend);
        }

        /// <summary>
        /// Setting Handled stops WPF from inserting the text, so "12" is accepted and "1a" is
        /// dropped as a whole. Empty text passes, because All is true for an empty sequence.
        /// </summary>
        private static void KeepOnlyDigits(object a, TextCompositionEventArgs e)
        {
            if (e.Text.All(char.IsDigit))
                return;
            e.Handled = true;
        }

        /// <summary>
        /// All three rows are tracked before Restore is called, so the restore covers each of them.
        /// </summary>
        private void RestoreAndTrackLayout(object a, RoutedEventArgs __)
        {
            Persister.Track(PositionsRow, RowDefinition.HeightProperty);
            Persister.Track(PositionDetailsRow, RowDefinition.HeightProperty);
            Persister.Track(OffersRow, RowDefinition.HeightProperty);
            Persister.Restore();
        }
    }
}
