namespace DrateMex.Net.Client.Config.NHibernate
{
	/// <summary>
	/// An entity with an optimistic-lock version; the version is copied from the stored row before
	/// an update and exported with the id on sync.
	/// </summary>
	public interface IHasVersion
	{
		int Version { get; set; }
	}
}
