namespace DrateMex.Net.Client.Models
{
	/// <summary>
	/// A workstation of the company, with the features the server turned on for it.
	/// </summary>
	public class App
	{
		public virtual uint Id { get; set; }
		public virtual string Name { get; set; }
		public virtual bool IsStockEnabled { get; set; }
		public virtual bool SendRetailMarkup { get; set; }
		public virtual bool ShowDesktopMotivationReport { get; set; }
		public virtual bool ShowFrontendMotivationReport { get; set; }

		public override string ToString() => Name;
	}
}
