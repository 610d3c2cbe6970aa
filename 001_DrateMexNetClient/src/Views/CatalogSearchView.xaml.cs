/*
 * Code-behind for a catalog search screen that moves keyboard focus between the search box and the
 * result grid. Enter in the search box focuses the grid. Space in the grid appends a space to
 * whichever search text is non-empty, the main box and then the quick-search box. Row styles for
 * catalog items are applied once the constructor finishes.
 */
using System.Windows.Controls;
using System.Windows.Input;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels;
using DrateMex.Net.Client.Views.Parts;

namespace DrateMex.Net.Client.Views
{
    public partial class CatalogSearchView
    {
        public CatalogSearchView()
        {
            InitializeComponent();
            SearchText.KeyDown += (sender, args) => {
                if (args.Key == Key.Enter)
                    DataGridHelper.Focus(Items);
            };
            Items.KeyDown += (sender, args) => {
                if (args.Key == Key.Space) {
                    // Trimming first means repeated Space presses do not pile up spaces: "aspirin
                    // " becomes "aspirin ". Marking the event handled stops the grid from also
                    // acting on Space.
                    var text = SearchText.Text.Trim();
                    if (!string.IsNullOrEmpty(text)) {
                        SearchText.Text = text + " ";
                        args.Handled= true;
                    }

                    // This cast throws if QuickSearch's content is not a QuickSearchView.
                    var textBox = ((QuickSearchView)QuickSearch.Content).SearchText;
                    var searchText = textBox.Text.Trim();
                    if (!string.IsNullOrEmpty(searchText)) {
                        textBox.Text = searchText + " ";
                        args.Handled = true;
                    }
                }
            };
            ApplyStyles();
        }

        public void ApplyStyles()
        {
            StyleHelper.ApplyStyles(typeof(CatalogDisplayItem), Items, App.Current.Resources, null, null);
        }
    }
}
