/*
 * Code-behind for the product matching dialog: focuses the Products combo on load, reopens its
 * drop-down when the product list changes while it has focus, and on Return calls Model.OK and
 * logs the result.
 */
using System;
using System.Windows;
using System.Windows.Input;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels.Waybills;

namespace DrateMex.Net.Client.Views.Waybills
{
	public partial class MatchProduct
	{
		public DrateMex.Net.Client.ViewModels.Waybills.MatchProduct Model => DataContext as DrateMex.Net.Client.ViewModels.Waybills.MatchProduct;

		public MatchProduct()
		{
			InitializeComponent();

			DataContextChanged += (sender, args) =>
			{
				Model.Products.Subscribe(x => {
					if (Products.IsKeyboardFocusWithin)
						Products.IsDropDownOpen = true;
				});
			};

			Loaded += (sender, args) => Products.Focus();
			KeyDown += (sender, args) => {
				if (args.Key == Key.Return)
					Util.LogResult(Model.OK());
			};
		}
	}
}
