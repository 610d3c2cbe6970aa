/*
 * Opens the SelectShemaReturn drop-down whenever the view model's SetFocusSelectShemaReturn signal
 * changes to a value, wiring this each time a new data context arrives.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels.Inventory;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class CreateReturnToSupplier : UserControl
	{
		public CreateReturnToSupplier()
		{
			InitializeComponent();

			// Subscribing here rather than in the constructor waits until the view model has been
			// assigned.
			DataContextChanged += (sender, args) => {
				if (Model == null)
					return;

				Model.SetFocusSelectShemaReturn
					.Changed()
					.Subscribe(_ => {
						// A change that leaves no value does not open the list.
						if (Model.SetFocusSelectShemaReturn.HasValue)
							SelectShemaReturn.IsDropDownOpen = true;
					});
			};
		}

		/// <summary>
		/// Null when the data context is missing or of another type.
		/// </summary>
		public ViewModels.Inventory.CreateReturnToSupplier Model
		{
			get { return DataContext as ViewModels.Inventory.CreateReturnToSupplier; }
		}
	}
}
