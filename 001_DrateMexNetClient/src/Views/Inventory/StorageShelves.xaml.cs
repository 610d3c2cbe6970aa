/*
 * Displays storage shelves and needs nothing beyond initializing its markup-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory;

namespace DrateMex.Net.Client.Views.Inventory
{
	/// <summary>
	/// Логика взаимодействия для StorageShelves.xaml
	/// </summary>
	public partial class StorageShelves : UserControl
	{
		public StorageShelves()
		{
			InitializeComponent();
		}
	}
}
