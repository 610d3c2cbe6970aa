/*
 * Searches unpacking lines in a grid whose product columns are built in code with the searchable
 * option turned on.
 */
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Views.Inventory
{
	/// <summary>
	/// Логика взаимодействия для UnpackingLineSearchView.xaml
	/// </summary>
	public partial class UnpackingLineSearchView : UserControl
	{
		public UnpackingLineSearchView()
		{
			InitializeComponent();
			DataGridHelper.BuildProductSearhColumns(Lines, searchable: true);
		}
	}
}
