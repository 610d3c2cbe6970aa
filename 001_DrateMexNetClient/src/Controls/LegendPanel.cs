using System.Windows.Controls;

namespace DrateMex.Net.Client.Controls
{
	/// <summary>
	/// Holds the legend labels of a grid's row highlights; views look it up to drop an entry.
	/// </summary>
	public class LegendPanel : WrapPanel
	{
	}
}
