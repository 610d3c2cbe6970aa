using System.Windows.Controls;

namespace DrateMex.Net.Client.Controls
{
	/// <summary>
	/// Text column of the screens' grids; the column builders and the totals code tell it apart from
	/// the other columns by this type.
	/// </summary>
	public class DataGridTextColumnEx : DataGridTextColumn
	{
	}
}
