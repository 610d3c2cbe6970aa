namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// A reason of writing goods off (expired, damaged...), a reference row from the server.
	/// </summary>
	public class Writeoff2Reason
	{
		public virtual uint Id { get; set; }
		public virtual string Name { get; set; }
		public virtual bool IsNew { get; set; }

		public override string ToString() => Name;
	}
}
