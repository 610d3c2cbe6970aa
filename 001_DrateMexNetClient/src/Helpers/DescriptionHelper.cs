using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace DrateMex.Net.Client.Helpers
{
	// An enum value with its [Description] text, for combo boxes and filters.
	public class ValueDescription
	{
		public ValueDescription(string name, object value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; set; }
		public object Value { get; set; }

		public override string ToString()
		{
			return Name;
		}
	}

	public static class DescriptionHelper
	{
		// The values of the enum in declaration order, named by [Description] (or by the member name).
		public static List<ValueDescription> GetDescriptions(Type type)
		{
			return type.GetFields(BindingFlags.Public | BindingFlags.Static)
				.Select(x => new ValueDescription(GetDescription(x), x.GetValue(null)))
				.ToList();
		}

		public static string GetDescription(this Enum value)
		{
			var field = value.GetType().GetField(value.ToString());
			return field == null ? value.ToString() : GetDescription(field);
		}

		public static string GetDescription(MemberInfo member)
		{
			return member.GetCustomAttribute<DescriptionAttribute>()?.Description ?? member.Name;
		}

		// The name the server knows the value by: [EnumMember(Value = ...)], else the member name.
		public static string GetEnumMember(Enum value)
		{
			var name = value.ToString();
			return value.GetType().GetField(name)?.GetCustomAttribute<EnumMemberAttribute>()?.Value ?? name;
		}
	}
}
