namespace DrateMex.Net.Client.ViewModels
{
	/// <summary>
	/// An object read through a stateless session, identified by an auto-increment id.
	/// </summary>
	public abstract class BaseStatelessObject
	{
		public abstract uint Id { get; set; }
	}
}
