namespace DrateMex.Contract
{
	/// <summary>One pharmacy that has the searched item, as the server's stock search returns it.</summary>
	public class OnlineStock
	{
		public string Address { get; set; }
		public string PhonePublic { get; set; }
		public string Product { get; set; }
		public decimal Quantity { get; set; }
		public decimal RetailCost { get; set; }
	}
}
