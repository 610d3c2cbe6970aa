/*
 * Code-behind for the quarantine document editor. It styles the Lines grid for QuarantineLine with
 * a legend and makes text boxes read-only on load without quarantine write permission. Each
 * DataContext change subscribes to the document stream so the accounting date picker can be
 * limited.
 */
using System;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory;
using Common.Tools;
using ReactiveUI;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class EditQuarantineDoc : UserControl
	{
		public EditQuarantineDoc()
		{
			InitializeComponent();
			StyleHelper.ApplyStyles(typeof(QuarantineLine), Lines, Application.Current.Resources, Legend, null);

			this.Loaded += (sender, args) => {
				if (!(DataContext is ViewModels.Inventory.EditQuarantineDoc model))
					return;

				if (!model.Login.HasWritePermission(PermissionItem.QuarantineDoc))
					this.Descendants<TextBox>().Each(x => x.IsReadOnly = true);
			};
			this.DataContextChanged += DataContextAssign;
		}

		private void DataContextAssign(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (!(DataContext is ViewModels.Inventory.EditQuarantineDoc model))
				return;

			model.Doc
				.Subscribe(x => {
					if (x == null)
						return;

					// This runs only when the accounting date falls on or after the document date
					// and that date is set; every day before the document date is then blacked
					// out.
					if (x.AccountingDate >= x.Date.Date && x.Date.Date != DateTime.MinValue) {
						// WPF rejects a blackout range that covers the selected date, so the
						// selection is cleared before the range is added.
						Doc_AccountingDate.SelectedDate = null;
						Doc_AccountingDate.BlackoutDates.Clear();
						Doc_AccountingDate.BlackoutDates.Add(new CalendarDateRange(DateTime.MinValue, x.Date.Date.AddDays(-1)));
					}
				});
		}
	}
}
