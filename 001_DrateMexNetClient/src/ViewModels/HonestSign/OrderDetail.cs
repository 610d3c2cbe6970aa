namespace DrateMex.Net.Client.ViewModels.HonestSign
{
	/// <summary>
	/// A row of a document viewer: a marking code with the registry's description of the goods.
	/// </summary>
	public class OrderDetail
	{
		public string Sgtin { get; set; }
		public string Trademark { get; set; }
		public string Name { get; set; }
		public string Form { get; set; }
		public string Dosage { get; set; }
		public string RegisterDate { get; set; }
		public string RegisterNumber { get; set; }
		public string RegisterOwner { get; set; }
	}
}
