namespace DrateMex.Net.Client.Helpers
{
	/// <summary>
	/// A row that can tell whether another row stands for the same record, e.g. after a reload.
	/// </summary>
	public interface IHasIdentity
	{
		bool IdEquals(object item);
	}
}
