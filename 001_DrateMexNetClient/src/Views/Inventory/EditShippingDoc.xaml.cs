/*
 * Code-behind for the shipping document editor. When loaded, it makes text boxes read-only if the
 * login lacks write permission. Each data context change connects the view model's line and
 * document updates to the grid and the calendar.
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
	public partial class EditShippingDoc
	{
		public EditShippingDoc()
		{
			InitializeComponent();

			Loaded += (sender, args) =>
			{
				if (!(DataContext is ViewModels.Inventory.EditShippingDoc model))
					return;
				if (!model.Login.HasWritePermission(PermissionItem.ShippingDoc)) {
					WpfHelper.Descendants<TextBox>(this)
						.Each(x => x.IsReadOnly = true);
				}
			};

			DataContextChanged += DataContextAssign;
		}

		private void DataContextAssign(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
		{
			if (!(DataContext is ViewModels.Inventory.EditShippingDoc model))
				return;

			model.CurrentLine.Subscribe(x => {
				if (model.Lines == null || x == null)
					return;
				Lines.ScrollIntoView(x);
			});

			model.Doc.Subscribe(x => {
				if (x == null)
					return;
				// The blackout is set only when the accounting date already falls on or after the
				// document date, because a range covering the selected date would throw. A
				// MinValue date is skipped because AddDays(-1) would underflow.
				if (x.AccountingDate >= x.Date.Date && x.Date.Date > DateTime.MinValue) {
					Doc_AccountingDate.BlackoutDates.Clear();
					Doc_AccountingDate.BlackoutDates.Add(
						new System.Windows.Controls.CalendarDateRange(DateTime.MinValue, x.Date.Date.AddDays(-1)));
				}
			});
		}
	}
}
