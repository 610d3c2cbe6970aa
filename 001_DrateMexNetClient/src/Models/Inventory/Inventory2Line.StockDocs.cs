namespace DrateMex.Net.Client.Models.Inventory
{
	public partial class Inventory2Line
	{
		// The kind of markup of the address that prices a line added from the catalogue, as for a waybill line.
		public virtual MarkupType GetMarkupType()
		{
			if (VitallyImportant)
				return MarkupType.VitallyImportant;
			return Nds == 18 ? MarkupType.Nds18 : MarkupType.Over;
		}
	}
}
