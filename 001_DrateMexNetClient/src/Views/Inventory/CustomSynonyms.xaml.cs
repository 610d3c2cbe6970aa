/*
 * Sends the grid's delete command to the shared Commands handlers, which decide whether it can run
 * and carry it out.
 */
using System.Windows.Controls;
using System.Windows.Input;
using DrateMex.Net.Client.Config.Caliburn;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class CustomSynonyms : UserControl
	{
		public CustomSynonyms()
		{
			InitializeComponent();

			Items.CommandBindings.Add(new CommandBinding(
				DataGrid.DeleteCommand,
				Commands.DoInvokeViewModel,
				Commands.CanInvokeViewModel));
		}
	}
}
