/*
 * Code-behind for a dialog whose Items grid shows the ABCGroup column only while the view model's
 * CalculateAbcGroup value is true, adding or removing the column as each new value arrives.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.ViewModels.Dialogs;
using Common.Tools;

namespace DrateMex.Net.Client.Views.Dialogs {
	public partial class FillMinimumResidues {
		public DrateMex.Net.Client.ViewModels.Dialogs.FillMinimumResidues Model => (DrateMex.Net.Client.ViewModels.Dialogs.FillMinimumResidues)DataContext;

		public FillMinimumResidues()
		{
			InitializeComponent();

			// The subscription waits for a DataContext change because Model only reads the
			// DataContext and needs a FillMinimumResidues view model to be assigned first.
			DataContextChanged += (sender, args) => {
				Model.CalculateAbcGroup.Subscribe(x => {
					if (x) {
						Items.Columns.Add(ABCGroup);
					} else {
						Items.Columns.Remove(ABCGroup);
					}
				});
			};
		}
	}
}
