/*
 * Shows Offer rows in the Offers grid, which gets an Editable behavior and computed column widths
 * at construction. Styles for Offer and the Legend are applied once the control has loaded.
 */
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Controls.Behaviors;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using Application = System.Windows.Application;

namespace DrateMex.Net.Client.Views
{
	public partial class OrderRejectDetails : UserControl
	{
		public OrderRejectDetails()
		{
			InitializeComponent();
			Loaded += (sender, args) => ApplyStyles();
			new Editable().Attach(Offers);
			Offers.CalculateColumnWidths();
		}

		public void ApplyStyles()
		{
			StyleHelper.ApplyStyles(typeof(Offer), Offers, Application.Current.Resources, Legend);
		}
	}
}
