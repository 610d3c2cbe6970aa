using System.Collections.Generic;

namespace DrateMex.Contract
{
	/// <summary>
	/// A report query run by the server: Where is a "where ..." clause over the report's rows with @-named
	/// parameters taken from Parameters (an array value stands for a list, as in "in @ids").
	/// </summary>
	public class ReportRequest
	{
		public ReportRequest(string where, Dictionary<string, object> parameters)
		{
			Where = where;
			Parameters = parameters;
		}

		public string Where { get; set; }
		public Dictionary<string, object> Parameters { get; set; }
	}
}
