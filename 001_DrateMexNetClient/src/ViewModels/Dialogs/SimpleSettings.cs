using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using DrateMex.Net.Client.Models.Results;
using Caliburn.Micro;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// Edits the [Display] properties of an object in a dialog (SimpleSettingsView builds one editor per
	/// property): a date, an enum as a list of its descriptions, a decimal as money, anything else as text.
	/// </summary>
	public class SimpleSettings : Screen, ICancelable
	{
		public SimpleSettings(object target)
		{
			Target = target;
			WasCancelled = true;
			var description = target.GetType().GetCustomAttribute<System.ComponentModel.DescriptionAttribute>();
			DisplayName = description?.Description ?? "Настройка";
			// Item2: the [Display] attribute first, then the other attributes; Item3: non-empty for money.
			Properties = target.GetType().GetProperties()
				.Where(x => x.CanWrite && x.IsDefined(typeof(DisplayAttribute)))
				.Select(x => new Tuple<PropertyInfo, object[], IEnumerable<object>>(x,
					x.GetCustomAttributes<DisplayAttribute>().Cast<object>()
						.Concat(x.GetCustomAttributes().Where(a => !(a is DisplayAttribute))).ToArray(),
					IsMoney(x) ? new object[] { new DataTypeAttribute(DataType.Currency) } : new object[0]))
				.OrderBy(x => ((DisplayAttribute)x.Item2[0]).GetOrder() ?? 0)
				.ToArray();
		}

		public object Target { get; }
		public Tuple<PropertyInfo, object[], IEnumerable<object>>[] Properties { get; }
		public bool WasCancelled { get; private set; }

		private static bool IsMoney(PropertyInfo property)
		{
			var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
			return type == typeof(decimal)
				|| property.GetCustomAttributes<DataTypeAttribute>().Any(x => x.DataType == DataType.Currency);
		}

		public void OK()
		{
			WasCancelled = false;
			TryClose(true);
		}
	}
}
