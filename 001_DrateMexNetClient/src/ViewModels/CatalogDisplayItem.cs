using System;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.ViewModels
{
	// A row of the catalogue search: one catalogue entry; vital drugs are highlighted.
	public class CatalogDisplayItem
	{
		public Guid CatalogId { get; set; }
		public string Name { get; set; }
		public string Form { get; set; }
		[Style(Description = "Жизненно важный препарат")]
		public bool VitallyImportant { get; set; }
	}
}
