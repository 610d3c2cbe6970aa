/*
 * Code-behind for the marking view: on each DataContext change to a Marking model it applies row
 * styles to the Lines and SgtinActions grids and scrolls each grid to the model's current item
 * when that changes.
 */
using System;
using System.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels.Waybills;
using Application = System.Windows.Application;

namespace DrateMex.Net.Client.Views.Waybills
{
	public partial class MarkingView
	{
		public MarkingView()
		{
			InitializeComponent();
			DataGridHelper.CalculateColumnWidths(Lines);

			DataContextChanged += (sender, args) => {
				var model = DataContext as Marking;
				if (model == null)
					return;

				StyleHelper.ApplyStyles(typeof(Marking.MarkingLine), Lines, Application.Current.Resources, Legend);
				// The legend is shared with the SGTIN grid only when the model can scan SSCC
				// codes.
				StyleHelper.ApplyStyles(typeof(Models.Inventory.SgtinAction), SgtinActions, Application.Current.Resources,
					model.CanScanSscc ? Legend : null);

				model.CurrentLine.Subscribe(x => {
					if (model.Lines == null || !model.Lines.Any() || x == null)
						return;
					Lines.ScrollIntoView(x);
				});
				model.CurrentSgtin.Subscribe(x => {
					if (model.SgtinActions == null || !model.SgtinActions.Any() || x == null)
						return;
					SgtinActions.ScrollIntoView(x);
				});
			};
		}
	}
}
