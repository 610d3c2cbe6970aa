using System;

namespace DrateMex.Contract
{
	/// <summary>
	/// Marks a date property holding the server's wall-clock time (UTC+3): when the local zone differs, the sync
	/// upload shifts the value by the local offset minus 3 hours.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class ToCurrentTimezone : Attribute
	{
	}
}
