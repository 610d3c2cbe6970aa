using System;

namespace DrateMex.Net.Client.Models
{
	// Marks the list property of a screen that its Export writes out; the screen can export only with one.
	[AttributeUsage(AttributeTargets.Property)]
	public class ExportAttribute : Attribute
	{
	}
}
