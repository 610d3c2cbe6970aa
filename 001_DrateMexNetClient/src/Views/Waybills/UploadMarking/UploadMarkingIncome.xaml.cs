/*
 * Caps both the Begin and End calendars at today's date, read once when the control is built.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Waybills.UploadMarking
{
	public partial class UploadMarkingIncome : UserControl
	{
		public UploadMarkingIncome()
		{
			InitializeComponent();
			Begin.DisplayDateEnd = DateTime.Today;
			End.DisplayDateEnd = DateTime.Today;
		}
	}
}
