using System;

namespace Common.NHibernate
{
	// Left out of the mapping: an unmapped property, or a class that is not an entity.
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum | AttributeTargets.Property | AttributeTargets.Field)]
	public class IgnoreAttribute : Attribute
	{
	}
}
