/*
 * Shows printable tags in a grid and adds a leading checkbox column whose header toggles selection
 * for all visible rows.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.ViewModels.Inventory;
using Common.Tools;
using static System.Windows.Visibility;

namespace DrateMex.Net.Client.Views.Inventory
{
	/// <summary>
	/// Логика взаимодействия для Tags.xaml
	/// </summary>
	public partial class Tags : UserControl
	{
		public Tags()
		{
			InitializeComponent();
			// The column takes index 0 and has an empty header, and its header callback sets
			// Selected on each TagPrintable currently in the grid's view.
			Lines.Columns.Insert(0, DataGridHelper.CheckBoxColumn("",
				nameof(TagPrintable.Selected),
				x => Lines.Items.OfType<TagPrintable>()
					.Each(y => y.Selected = x), true));
		}
	}
}
