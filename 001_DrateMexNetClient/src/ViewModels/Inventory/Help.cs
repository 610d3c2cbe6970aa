using System.Collections.Generic;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// The hot keys of a screen, a key and what it does per row.
	/// </summary>
	public class Help : SlimScreen
	{
		public Help(string displayName, params HelpItem[] items)
		{
			DisplayName = displayName;
			Items = items;
		}

		public IList<HelpItem> Items { get; }
	}
}
