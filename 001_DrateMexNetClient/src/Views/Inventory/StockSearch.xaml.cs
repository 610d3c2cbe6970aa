/*
 * Hosts a stock picking grid whose columns, row styles and legend are built only once a
 * StockSearch view model arrives as DataContext, not in the constructor. After that, the view
 * model's CurrentItem and GroupBy streams drive the grid: a new current item scrolls it into view
 * and updates the visibility of three controls, and a new GroupBy value replaces the grid's
 * grouping.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory;
using Common.Tools;

namespace DrateMex.Net.Client.Views.Inventory
{
	/// <summary>
	/// Логика взаимодействия для StockSearch.xaml
	/// </summary>
	public partial class StockSearch : UserControl
	{
		ViewModels.Inventory.StockSearch Model => DataContext as ViewModels.Inventory.StockSearch;

		public StockSearch()
		{
			InitializeComponent();

			DataContextChanged += DataContextAssign;
			// The header checkbox sets Selected on every Stock row in the grid's current item
			// view, so rows hidden by a filter are left unchanged.
			Items.Columns.Insert(0, DataGridHelper.CheckBoxColumn("Выбрать все",
				nameof(Stock.Selected),
				x => Items.Items.OfType<Stock>()
					.Each(y => y.Selected = x), false));
		}

		void DataContextAssign(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Returns when the new DataContext is null or is not a StockSearch view model, which
			// leaves the columns unbuilt.
			if (Model == null)
				return;
			DataGridHelper.BuildStockColumns<Stock>(Items,
				Model.GetStockVisibility(),
				false,
				false);
			StyleHelper.ApplyStyles(typeof(Stock), Items, Application.Current.Resources, Legend);
			Model.CurrentItem.Subscribe(x => {
				if (!Model.Items.HasValue || x == null)
					return;

				// && binds tighter than ||, so the button shows for an overdue write-off document
				// or for any displacement document; for example, IsOverdue false with
				// IsDisplacementDocs true still makes it visible.
				OK_Close.Visibility = Model?.IsOverdue.Value == true && Model.IsWriteOffDoc.Value
					|| Model.IsDisplacementDocs.Value ? Visibility.Visible : Visibility.Collapsed;
				IsFilter.Visibility = Model.ShowExp.Value || Model.IsWriteOffDoc.Value
					? Visibility.Visible : Visibility.Collapsed;
				IsOverdue.Visibility = Model.ShowExp.Value || Model.IsWriteOffDoc.Value
					? Visibility.Visible : Visibility.Collapsed;
				Items.ScrollIntoView(x);
			});

			Model.GroupBy.Subscribe(x => {
				var groups = Items.Items.GroupDescriptions;
				// Clearing first keeps at most one grouping active, and a value that matches no
				// case leaves the grid ungrouped.
				groups.Clear();

				switch (x) {
					case ViewModels.Inventory.StockSearch.Grouping.Product:
						groups.Add(new PropertyGroupDescription(nameof(Stock.Product)));
						break;
					case ViewModels.Inventory.StockSearch.Grouping.Seria:
						groups.Add(new PropertyGroupDescription(nameof(Stock.SerialNumber)));
						break;
					case ViewModels.Inventory.StockSearch.Grouping.Alphabet:
						groups.Add(new PropertyGroupDescription(nameof(Stock.AlphabetIndex)));
						break;
					case ViewModels.Inventory.StockSearch.Grouping.StorageShelf:
						groups.Add(new PropertyGroupDescription(nameof(Stock.StorageShelf)));
						break;
				}
			});
		}
	}
}
