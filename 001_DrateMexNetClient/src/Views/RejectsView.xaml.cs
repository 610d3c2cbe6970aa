/*
 * Shows Reject rows in the Rejects grid, applying the application-wide styles for Reject right
 * after InitializeComponent and without a legend.
 */
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;

namespace DrateMex.Net.Client.Views
{
	public partial class RejectsView : UserControl
	{
		public RejectsView()
		{
			InitializeComponent();
			ApplyStyles();
		}

		public void ApplyStyles()
		{
			StyleHelper.ApplyStyles(typeof(Reject), Rejects, Application.Current.Resources, null);
		}
	}
}
