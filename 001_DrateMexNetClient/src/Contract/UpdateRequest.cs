namespace DrateMex.Contract
{
	/// <summary>
	/// The body of the update requests (Update/Bin, Update/Data): the version of the program that asks, and how many
	/// months of document history a full data update brings.
	/// </summary>
	public class UpdateRequest
	{
		public UpdateRequest(string version, int historyDepthInMonths)
		{
			Version = version;
			HistoryDepthInMonths = historyDepthInMonths;
		}

		public string Version { get; set; }
		public int HistoryDepthInMonths { get; set; }
	}
}
