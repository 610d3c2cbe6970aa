using System;
using DrateMex.Net.Client.Helpers;
using Caliburn.Micro;

namespace DrateMex.Net.Client.Config.Caliburn.Conventions
{
	// Screens keep their bindable state in NotifyValue<T> properties: an element named after such a
	// property (or a Can guard of that kind) binds to its Value, and a name through one (Doc_Name) to
	// the member of its Value (Doc.Value.Name).
	public static class NotifyValueConvention
	{
		public static void Register()
		{
			ConventionManager.ValuePath = (property, path) => IsNotifyValue(property.PropertyType) ? path + ".Value" : path;
			ConventionManager.MissingPart = (type, name) => IsNotifyValue(type) ? "Value." + name : null;
		}

		public static bool IsNotifyValue(Type type)
		{
			for (; type != null; type = type.BaseType)
				if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(NotifyValue<>))
					return true;
			return false;
		}
	}
}
