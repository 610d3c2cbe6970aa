// Stand-in for ReactiveUI.Fody.Helpers (not served by NuGet): without the Fody weaver the [Reactive] attribute only
// marks a property and adds no change notification. DrateMex.Net imports the namespace but marks no property with it.
using System;

namespace ReactiveUI.Fody.Helpers
{
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class ReactiveAttribute : Attribute
	{
	}
}
