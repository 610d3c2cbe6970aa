using System;

namespace DrateMex.Net.Client.Models
{
	/// <summary>
	/// A setting whose changes go to the operations journal: the settings tab it is on, its caption and the type
	/// its value is shown as.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class LoggingAttribute : Attribute
	{
		public LoggingAttribute(string tabName, string caption, Type type)
		{
			TabName = tabName;
			Caption = caption;
			Type = type;
		}

		public string TabName { get; }
		public string Caption { get; }
		public Type Type { get; }
	}
}
