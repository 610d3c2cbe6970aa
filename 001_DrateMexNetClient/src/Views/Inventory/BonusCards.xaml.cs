/*
 * Code-behind for the bonus cards view that relays row selection from the Items data grid to its
 * view model.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory;
using ReactiveUI;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class BonusCards : UserControl
	{
		public BonusCards()
		{
			InitializeComponent();
			Items.SelectionChanged += Items_SelectionChanged;
		}

		/// <summary>
		/// Passes the grid's current SelectedItem, which is null when the selection is cleared, to
		/// the BonusCards view model's SelectionChanged.
		/// </summary>
		private void Items_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var model = DataContext as ViewModels.Inventory.BonusCards;
			model.SelectionChanged((sender as DataGrid).SelectedItem);
		}
	}
}
