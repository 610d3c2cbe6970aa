namespace DrateMex.Net.Client.ViewModels
{
	public partial class WaybillDetails2
	{
		// Marking of volume-sort goods (KatMark 2) is in progress; the Marking screen resets it when it opens.
		public static bool IsMarkingWater { get; set; }
	}
}
