/*
 * Switches the checks report grid between detailed and summary layouts. When a Checks view model
 * is assigned, its ReportType stream drives GenerateGrid. Summary mode collapses each visible
 * column bound to a path in detailColumns and records which ones it hid. Detailed mode makes only
 * those recorded columns visible again. The totals grid and line styles are set up once in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using Common.Tools;


namespace DrateMex.Net.Client.Views.Inventory
{
/// <summary>
/// Interaction logic for Checks.xaml
/// </summary>
	public partial class Checks : UserControl
	{
		string[] detailColumns = {
			"Check.Address.NameExt",
			"Check.NumberDoc",
			"Check.CheckType",
			"Check.ChangeOpening",
			"Check.Status",
			"Check.Clerk",
			"Check.Discont",
			"Check.DiscountVitally",
			"Check.EmailOrPhone",
			"Check.NumberCard",
			"RecipeSeries",
			"RecipeNumber",
			"RecipeDate"
		};

		/// <summary>
		/// Holds only the columns this class collapsed, so going back to detailed mode does not
		/// unhide columns hidden by other means.
		/// </summary>
		List<string> detailColumnsCollapsed = new List<string>();

		public Checks()
		{
			InitializeComponent();
			DataContextChanged += DataContextAssign;
			DataGridHelper.BuildTotalColumns(Items, Total);
			StyleHelper.ApplyStyles(typeof(CheckLine), Lines, Application.Current.Resources, Legend);
			
		}

		private void DataContextAssign(object sender, DependencyPropertyChangedEventArgs e)
		{
			var model = DataContext as ViewModels.Inventory.Checks;
			if (model == null)
				return;
			model.ReportType.Subscribe(x => {
				GenerateGrid(x == ViewModels.Inventory.ChecksReportType.Detailed);
			});
		}

		private void GenerateGrid(bool isDetailReport)
		{
			if (isDetailReport) {
				if (detailColumnsCollapsed.Count > 0) {
					detailColumnsCollapsed.Each(p => {
						var col = Items.Columns.Cast<DataGridBoundColumn>().FirstOrDefault(c => c.Visibility != Visibility.Visible && ((Binding)c.Binding).Path.Path == p);
						if (col != null) {
							col.Visibility = Visibility.Visible;
						}
					});
				}
				// The address column is attached only in detailed mode and detached in summary
				// mode.
				Items.AddressColumn = AddressColumn;
			}
			else {
				// Cleared first so that repeated switches to summary mode do not record the same
				// path twice.
				detailColumnsCollapsed.Clear();
				detailColumns.Each(p => {
					DataGridBoundColumn col = Items.Columns.Cast<DataGridBoundColumn>().FirstOrDefault(c => c.Visibility == Visibility.Visible && ((Binding)c.Binding).Path.Path == p);
					if (col != null) {
						col.Visibility = Visibility.Collapsed;
						detailColumnsCollapsed.Add(p);
					}
				});

				Items.AddressColumn = null;
			}
		}
	}
}
