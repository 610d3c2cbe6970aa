/*
 * Code-behind for the quarantine documents view: it styles the Items grid and its legend from
 * application resources for QuarantineDoc rows and redirects the grid's delete command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class QuarantineDocs
	{
		public QuarantineDocs()
		{
			InitializeComponent();
			ApplyStyles();
			// This instance binding takes precedence over the DataGrid's own delete handling, so
			// Commands.CanInvokeViewModel decides whether delete is enabled.
			Items.CommandBindings.Add(new CommandBinding(DataGrid.DeleteCommand, 
				Commands.DoInvokeViewModel, Commands.CanInvokeViewModel));
		}

		public void ApplyStyles()
		{
			StyleHelper.ApplyStyles(typeof(QuarantineDoc), Items, Application.Current.Resources, Legend, null);
		}
	}
}
