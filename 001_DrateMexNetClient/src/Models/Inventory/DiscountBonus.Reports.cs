namespace DrateMex.Net.Client.Models.Inventory
{
	public partial class DiscountBonus
	{
		// Tells the bindings that every property may have changed (after an edit in place).
		public virtual void NotifyUpdate()
		{
			OnPropertyChanged(string.Empty);
		}
	}
}
