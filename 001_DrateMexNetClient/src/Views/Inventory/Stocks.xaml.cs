/*
 * Lists stocks in a grid whose columns come from the Stocks type's static visibility settings.
 * Because they do not depend on the DataContext, the constructor builds them, swaps the product
 * group column for a searchable one, and adds the totals grid and styles. Only the current-item
 * scrolling waits for a Stocks view model.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels.Inventory;
using System.Reactive.Linq;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using DrateMex.Net.Client.Models.Inventory;
using Common.Tools;

namespace DrateMex.Net.Client.Views.Inventory
{
	/// <summary>
	/// Логика взаимодействия для Stocks.xaml
	/// </summary>
	public partial class Stocks : UserControl
	{
		public Stocks()
		{
			InitializeComponent();

			DataGridHelper.BuildStockColumns<Stock>(Items,
				ViewModels.Inventory.Stocks.GetStockVisibility(), true, true);
			// SingleOrDefault requires that at most one built column sorts by AddressName; a
			// second match throws.
			Items.AddressColumn = Items.Columns.SingleOrDefault(x => x.SortMemberPath == nameof(Stock.AddressName));
			var productGroupCol = Items.Columns.SingleOrDefault(x => x.SortMemberPath == nameof(Stock.ProductGroup));
			var index = Items.Columns.IndexOf(productGroupCol);
			// The product group column must exist, because its header, width and sort direction
			// are copied into a searchable column that highlights matches with a pale yellow
			// background.
			Items.Columns[index] = new SearchableDataGridColumn() {
				Header = productGroupCol.Header,
				Binding = new Binding(nameof(Stock.ProductGroup)),
				Width = productGroupCol.Width,
				SortDirection = productGroupCol.SortDirection,
				HighlightStyle = new Style {
					Setters = {
						new Setter(BackgroundProperty, new SolidColorBrush(Color.FromRgb(254, 254, 167)))
					}
				}
			};
			DataGridHelper.BuildStockTotalColumns(Items, DgItemsTotal);
			StyleHelper.ApplyStyles(typeof(Stock), Items, Application.Current.Resources, Legend);

			DataContextChanged += DataContextAssign;
		}

		void DataContextAssign(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Contexts of any other type are ignored, so no scrolling is wired up.
			if (!(DataContext is ViewModels.Inventory.Stocks model))
				return;
			model.CurrentItem.Subscribe(x => {
				// Scrolls only when the view model has items and the current item is not null.
				if (!model.Items.Any() || x == null)
					return;
				Items.ScrollIntoView(x);
			});
		}
	}
}
