namespace DrateMex.Net.Client.Models.Print
{
	// A drug of the minimum (mandatory) assortment that an address lacks.
	public class MandatoryListReportLine
	{
		public Address Address { get; set; }
		public Catalog Catalog { get; set; }
	}
}
