/*
 * Code-behind for the inventory document view that only loads the markup through
 * InitializeComponent and adds no behaviour of its own.
 */
using DrateMex.Net.Client.Models;
using System.Windows.Controls;
using System.Windows;
using DrateMex.Net.Client.ViewModels.Inventory;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels.Orders;
using Common.Tools;

namespace DrateMex.Net.Client.Views.Inventory
{
	/// <summary>
	/// Логика взаимодействия для EditInventoryDoc.xaml
	/// </summary>
	public partial class EditInventoryDoc : UserControl
	{
		public EditInventoryDoc()
		{
			InitializeComponent();
		}
	}
}
