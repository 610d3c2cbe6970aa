using System;

namespace DrateMex.Net.Client.Models
{
	// A setting whose changes go to the operations journal (LogItem): the settings tab, the caption shown there and
	// the type of the value.
	[AttributeUsage(AttributeTargets.Property)]
	public class LoggingAttribute : Attribute
	{
		public LoggingAttribute(string tab, string caption, Type type)
		{
			Tab = tab;
			Caption = caption;
			Type = type;
		}

		public string Tab { get; }
		public string Caption { get; }
		public Type Type { get; }
	}
}
