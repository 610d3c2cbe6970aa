namespace DrateMex.Net.Client.Models
{
	// The screens of this type want the ids of the rows a sync brought (ImportItem.NotifyIds); for other types the
	// change message carries no ids, and the screens reload everything.
	public interface INotifySyncIds
	{
	}
}
