namespace DrateMex.Net.Client.Models.HonestSign
{
	/// <summary>
	/// Whether a call to the marking system is written to the exchange log (HsLogger): None
	/// writes nothing, Upload writes the request with the sent document and the answer.
	/// </summary>
	public enum HsLogLevel
	{
		None,
		Upload
	}
}
