namespace DrateMex.Net.Client.Models.Print
{
	/// <summary>
	/// The signers of a requirement waybill (form M-11): position and name of who demanded, received, allowed,
	/// released and carried out the movement.
	/// </summary>
	public class RequirementWaybillName
	{
		public string DemandPos { get; set; }
		public string DemandFio { get; set; }
		public string ReceiptPos { get; set; }
		public string ReceiptFio { get; set; }
		public string ResolPos { get; set; }
		public string ResolFio { get; set; }
		public string RemisPos { get; set; }
		public string RemisFio { get; set; }
		public string ExecutorPos { get; set; }
		public string ExecutorFio { get; set; }

		public RequirementWaybillName Clone() => (RequirementWaybillName)MemberwiseClone();
	}
}
