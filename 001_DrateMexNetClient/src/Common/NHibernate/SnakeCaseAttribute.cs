using System;

namespace Common.NHibernate
{
	// The column of this property is named in snake_case (ShipperId -> shipper_id).
	[AttributeUsage(AttributeTargets.Property)]
	public class SnakeCaseAttribute : Attribute
	{
	}
}
