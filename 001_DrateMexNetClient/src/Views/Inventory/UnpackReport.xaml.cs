/*
 * Displays an unpacking report, with all content coming from its markup and nothing set up in
 * code.
 */
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels;
using Common.Tools;

namespace DrateMex.Net.Client.Views.Inventory
{
	/// <summary>
	/// Логика взаимодействия для UnpackReport.xaml
	/// </summary>
	public partial class UnpackReport : UserControl
	{
		public UnpackReport()
		{
			InitializeComponent();
		}
	}
}
