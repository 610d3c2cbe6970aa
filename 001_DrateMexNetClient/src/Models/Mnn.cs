namespace DrateMex.Net.Client.Models
{
	// International nonproprietary name of a drug.
	public class Mnn
	{
		public virtual uint Id { get; set; }
		public virtual string Name { get; set; }

		public override string ToString() => Name;
	}
}
