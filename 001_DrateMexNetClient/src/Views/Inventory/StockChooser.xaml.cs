/*
 * Sets up a grid of ordered stock items. Its columns come from the view model's stock visibility
 * settings, and an Editable behavior is attached. Shared styles and a legend are applied, and
 * Ctrl+D asks the view model to show a description.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Controls.Behaviors;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory;
using ReactiveUI;
using Input = System.Windows.Input;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class StockChooser : UserControl
	{
		public StockChooser()
		{
			InitializeComponent();

			// The visibility comes from a static member of the view model type, so the columns are
			// built once at construction, not per data context.
			Items.BuildStockColumns<OrderedStock>(ViewModels.Inventory.StockChooser.GetStockVisibility(),
				true, false);
			new Editable(null).Attach(Items);

			KeyDown += (sender, args) => {
				// HasFlag also matches Ctrl+Shift+D and Ctrl+Alt+D.
				if (args.Key == Input.Key.D && Input.Keyboard.Modifiers.HasFlag(Input.ModifierKeys.Control))
					Model.ShowDescription();
			};
			ApplyStyles();
		}

		public ViewModels.Inventory.StockChooser Model => DataContext as ViewModels.Inventory.StockChooser;

		public void ApplyStyles()
		{
			StyleHelper.ApplyStyles(typeof(OrderedStock), Items,
				Application.Current.Resources, Legend);

			// First throws if the panel or the IsRejectLegendItem label is missing, so a second
			// ApplyStyles call after the label has been removed would fail.
			var panel = Legend.Descendants<LegendPanel>().First();
			var label = panel.Descendants<Label>().First(x => x.Name == "IsRejectLegendItem");
			panel.Children.Remove(label);
		}
	}
}
