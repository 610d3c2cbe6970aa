/*
 * Code-behind for the reassessment document editor. It styles the Lines grid for ReassessmentLine
 * and adds a leading selection checkbox column with totals columns. On load it makes text boxes
 * read-only without reassessment write permission. Each DataContext change subscribes to the
 * model's current line, to keep it scrolled into view, and to its document, to limit accounting
 * dates.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory;
using Caliburn.Micro;
using Common.Tools;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class EditReassessmentDoc : UserControl
	{
		public EditReassessmentDoc()
		{
			InitializeComponent();
			SearchText.KeyDown += (sender, args) => {
				// Pressing Enter in the search box hands focus to the Lines grid so the user can
				// continue from the results.
				if (args.Key == Key.Enter)
					DataGridHelper.Focus(Lines);
			};
			StyleHelper.ApplyStyles(typeof(ReassessmentLine), Lines, Application.Current.Resources, Legend, null);

			DataContextChanged += DataContextAssign;

			// лучше всего добавлять колонку в коде, когда известны бизнес зависимости
			var checkBox = DataGridHelper.CheckBoxColumn("", nameof(ReassessmentLine.Selected),
				x => Lines.Items.OfType<ReassessmentLine>().Each(y => y.Selected = x), isReadOnly: false);
			// Index 0 places the selection column before all columns defined in XAML.
			Lines.Columns.Insert(0, checkBox);

			DataGridHelper.BuildReassessmentTotalColumns(Lines, DgLinesTotal);

			this.Loaded += (sender, args) => {
				if (!(DataContext is ViewModels.Inventory.EditReassessmentDoc model))
					return;

				if (!model.Login.HasWritePermission(PermissionItem.ReassessmentDoc))
					this.Descendants<TextBox>().Each(x => x.IsReadOnly = true);
			};
		}

		private void DataContextAssign(object sender, DependencyPropertyChangedEventArgs e)
		{
			var model = DataContext as ViewModels.Inventory.EditReassessmentDoc;
			if (model is null)
				return;

			model.CurrentLine
				.Subscribe(x => {
					if (model.Lines is null || x is null)
						return;

					// The grid is scrolled only when the model has lines and a current line is
					// set.
					Lines.ScrollIntoView(x);
				});

			model.Doc
				.Subscribe(x => {
					if (x == null)
						return;

					if (x.AccountingDate >= x.Date.Date && x.Date.Date != DateTime.MinValue) {
						// The selection is cleared before the blackout range is added, because WPF
						// rejects a range that covers the selected date.
						Doc_AccountingDate.SelectedDate = null;
						Doc_AccountingDate.BlackoutDates.Clear();
						Doc_AccountingDate.BlackoutDates.Add(new CalendarDateRange(DateTime.MinValue, x.Date.Date.AddDays(-1)));
					}
				});
		}
	}
}
