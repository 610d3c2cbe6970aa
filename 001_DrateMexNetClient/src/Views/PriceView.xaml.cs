/*
 * Shows Price rows in the Prices grid, applying the application-wide styles for Price right after
 * InitializeComponent and without a legend.
 */
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;

namespace DrateMex.Net.Client.Views
{
	public partial class PriceView : UserControl
	{
		public PriceView()
		{
			InitializeComponent();
			ApplyStyles();
		}

		public void ApplyStyles()
		{
			StyleHelper.ApplyStyles(typeof(Price), Prices, Application.Current.Resources, null);
		}
	}
}
