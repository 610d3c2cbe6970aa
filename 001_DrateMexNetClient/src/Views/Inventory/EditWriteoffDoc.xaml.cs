/*
 * Code-behind for the write-off document editor, matching the shipping editor. It locks text boxes
 * without write-off permission and builds total columns for the lines grid. It also ties line and
 * document updates to grid scrolling and calendar blackouts.
 */
using System;
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory;
using Common.Tools;
using static DrateMex.Net.Client.Helpers.DataGridHelper;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class EditWriteoffDoc
	{
		public EditWriteoffDoc()
		{
			InitializeComponent();
			Loaded += (sender, args) =>
			{
				if (!(DataContext is ViewModels.Inventory.EditWriteoffDoc model))
					return;
				if (!model.Login.HasWritePermission(PermissionItem.WriteoffDoc)) {
					WpfHelper.Descendants<TextBox>(this)
						.Each(x => x.IsReadOnly = true);
				}
			};

			DataContextChanged += DataContextAssign;

			DataGridHelper.BuildTotalColumns(Lines, Total, true);
		}

		private void DataContextAssign(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
		{
			if (!(DataContext is ViewModels.Inventory.EditWriteoffDoc model))
				return;

			// Each line the view model publishes as current is scrolled into view in the grid.
			model.CurrentLine.Subscribe(x => {
				if (model.Lines == null || x == null)
					return;
				Lines.ScrollIntoView(x);
			});

			model.Doc.Subscribe(x => {
				if (x == null)
					return;
				// Clearing first makes a reloaded document replace the range instead of adding
				// another. The MinValue check keeps AddDays(-1) from underflowing.
				if (x.AccountingDate >= x.Date.Date && x.Date.Date != DateTime.MinValue) {
					Doc_AccountingDate.BlackoutDates.Clear();
					Doc_AccountingDate.BlackoutDates.Add(
						new System.Windows.Controls.CalendarDateRange(DateTime.MinValue, x.Date.Date.AddDays(-1)));
				}
			});
		}
	}
}
