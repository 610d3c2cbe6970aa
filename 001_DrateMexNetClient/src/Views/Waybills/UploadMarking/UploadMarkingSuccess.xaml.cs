/*
 * Applies type-based styles to the three grids of the successful-uploads view. Unlike the current
 * and error views, it adds no selection column and no row toggling.
 */
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Waybills.UploadMarking;

namespace DrateMex.Net.Client.Views.Waybills.UploadMarking
{
	public partial class UploadMarkingSuccess : UserControl
	{
		public UploadMarkingSuccess()
		{
			InitializeComponent();

			StyleHelper.ApplyStyles(typeof(UploadItem), Uploads, Application.Current.Resources, Legend);
			StyleHelper.ApplyStyles(typeof(SgtinAction), Sgtins, Application.Current.Resources, Legend);
			// SendedSgtins gets no Legend argument.
			StyleHelper.ApplyStyles(typeof(SgtinAction), SendedSgtins, Application.Current.Resources);
		}
	}
}
