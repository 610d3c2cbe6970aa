namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// Sync base of the documents and marking entities; unlike BaseSync a hidden row can be
	/// brought back, which marks it changed again.
	/// </summary>
	public abstract class BaseSync2 : BaseSync
	{
		// The server's row version, read with the row (bonus_cards.Version in BonusCardReport).
		public virtual int Version { get; set; }

		public virtual void Unhide()
		{
			Hidden = false;
			IsNew = true;
		}
	}
}
