using System;

namespace DrateMex.Net.Client.Helpers
{
	// Marks a bool property of a grid row model: rows where it is true get the style "<Type><Name>" from the resources
	// (see StyleHelper). Name defaults to the property name; the ctor names the columns the style is limited to;
	// Description is the legend text; a lower Priority is applied later, so it wins over the others.
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
	public class StyleAttribute : Attribute
	{
		public StyleAttribute(params string[] columns)
		{
			Columns = columns;
		}

		public string[] Columns { get; }
		public string Name { get; set; }
		public string Description { get; set; }
		public int Priority { get; set; }
	}
}
