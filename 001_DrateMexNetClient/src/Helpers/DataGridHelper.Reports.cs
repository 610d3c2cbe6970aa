using System.Windows.Controls;
using System.Windows.Data;
using DrateMex.Net.Client.Controls;

namespace DrateMex.Net.Client.Helpers
{
	public static partial class DataGridHelper
	{
		// Appends the employee motivation columns (bonuses and the cashier's share of them) that the
		// cashier reports show when the motivation report is on; every row type of those reports has
		// these properties.
		public static void BuildBonusColumns(this DataGrid grid)
		{
			var columns = new[] {
				("Бонус за наценку", "MarkupBonusSum"),
				("Бонус за неликвид", "JunkBonusSum"),
				("Бонус сотрудника", "EmployeeBonusSum"),
				("Сумма бонусов", "BonusesSum"),
				("Доля сотрудника, %", "RevenueShare"),
				("Сумма доли сотрудника", "RevenueShareSum"),
			};
			foreach (var (header, path) in columns) {
				grid.Columns.Add(new DataGridTextColumnEx {
					Header = header,
					Binding = new Binding(path),
					SortMemberPath = path,
					IsReadOnly = true,
				});
			}
		}
	}
}
