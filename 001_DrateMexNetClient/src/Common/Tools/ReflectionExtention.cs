using System;
using System.Reflection;

namespace Common.Tools
{
	public static class ReflectionExtention
	{
		// Reads an instance field by name, private ones included, searching the base types too.
		public static object GetPrivateField(this object value, string name)
		{
			for (var type = value.GetType(); type != null; type = type.BaseType) {
				var field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
				if (field != null)
					return field.GetValue(value);
			}
			throw new MissingFieldException(value.GetType().FullName, name);
		}
	}
}
