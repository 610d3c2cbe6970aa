/*
 * Drives keyboard flow for a quantity and retail cost form. Quantity is focused on load, Enter
 * moves on to retail cost and then confirms, and Escape steps back and finally closes. It also
 * switches between a multiplicity field and a package list depending on the view model's packages.
 */
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.ViewModels.Inventory;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class InputQuantityRetailCost : UserControl
	{
		public InputQuantityRetailCost()
		{
			InitializeComponent();

			Loaded += (sender, args) => {
				Quantity.Focus();
				Quantity.SelectAll();
			};

			// Hidden rather than Collapsed keeps both controls' layout space, so swapping them
			// does not shift the form. A null or empty package array shows Multiplicity.
			DataContextChanged += (sender, args) => {
				Model.Packages.Subscribe(x => {
					if (x?.Length > 0) {
						Multiplicity.Visibility = Visibility.Hidden;
						Packages.Visibility = Visibility.Visible;
					}
					else {
						Multiplicity.Visibility = Visibility.Visible;
						Packages.Visibility = Visibility.Hidden;
					}
				});
			};

			KeyDown += (sender, args) => {
				if (args.Key == System.Windows.Input.Key.Enter && RetailCost.IsFocused) {
					Model.OK();
				} else if (args.Key == System.Windows.Input.Key.Enter && Quantity.IsFocused) {
					RetailCost.Focus();
					RetailCost.SelectAll();
				} else if (args.Key == System.Windows.Input.Key.Escape && RetailCost.IsFocused) {
					Quantity.Focus();
					Quantity.SelectAll();
					args.Handled = true;
				} else if (args.Key == System.Windows.Input.Key.Escape && Quantity.IsFocused) {
					Model.TryClose();
				}
			};
		}

		public ViewModels.Inventory.InputQuantityRetailCost Model => DataContext as ViewModels.Inventory.InputQuantityRetailCost;
	}
}
