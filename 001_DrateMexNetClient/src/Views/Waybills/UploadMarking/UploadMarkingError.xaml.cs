/*
 * Wires the error list the same way as the current-uploads view. The Uploads grid gains a leading
 * selection checkbox column, three grids get type-based styles, and a row click or Space press
 * flips SelectedForUpload on its UploadItem.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Waybills.UploadMarking;
using Common.Tools;
using Key = System.Windows.Input.Key;

namespace DrateMex.Net.Client.Views.Waybills.UploadMarking
{
	public partial class UploadMarkingError : UserControl
	{
		public UploadMarkingError()
		{
			InitializeComponent();

			// OfType skips any grid item that is not an UploadItem, so the bulk callback touches
			// only upload rows.
			Uploads.Columns.Insert(0,
				DataGridHelper.CheckBoxColumn("", nameof(UploadItem.SelectedForUpload), x => Uploads.Items.OfType<UploadItem>().Each(y => y.SelectedForUpload = x), false, nameof(UploadItem.CanSelectedForUpload)));

			StyleHelper.ApplyStyles(typeof(UploadItem), Uploads, Application.Current.Resources, Legend);
			StyleHelper.ApplyStyles(typeof(SgtinAction), Sgtins, Application.Current.Resources, Legend);
			// Unlike the two grids above, SendedSgtins is styled without the Legend.
			StyleHelper.ApplyStyles(typeof(SgtinAction), SendedSgtins, Application.Current.Resources);
		}

		private void DataGridRow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (sender is DataGridRow row)
			{
				if (row.DataContext is UploadItem doc)
				{
					doc.SelectedForUpload = !doc.SelectedForUpload;
				}
			}
		}

		/// <summary>
		/// The key is ignored on rows whose DataContext is not an UploadItem.
		/// </summary>
		private void DataGridRow_KeyDown(object sender, KeyEventArgs e)
		{
			if (sender is DataGridRow row)
			{
				if (row.DataContext is UploadItem doc)
				{
					if (e.Key == Key.Space)
					{
						doc.SelectedForUpload = !doc.SelectedForUpload;
					}
				}
			}
		}
	}
}
